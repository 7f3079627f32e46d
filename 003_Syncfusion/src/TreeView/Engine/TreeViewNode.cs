using System.Collections;
using System.ComponentModel;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// A node of the tree: its data item, its child nodes and its state.
    /// </summary>
    public class TreeViewNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Bumped on every change of a node's expansion, filter state or children, so cached row
        /// counts know when to recount.
        /// </summary>
        internal static int ChangeStamp;

        /// <summary>
        /// Children handed to the node by <see cref="ChildItemSource"/>, until nodes are built from them.
        /// </summary>
        internal IEnumerable? childItemSource;

        /// <summary>
        /// The collection that holds this node.
        /// </summary>
        internal TreeViewNodeCollection? Owner;

        /// <summary>
        /// Whether children built later take this node's check state.
        /// </summary>
        internal bool ShouldUpdateChildNodes;

        private object? content;
        private bool isExpanded;
        private bool? isChecked = false;
        private bool hasChildNodes;
        private bool showExpanderAnimation;
        private bool isFilteredOut;
        private int yAmount = -1;
        private int yAmountStamp;

        public TreeViewNode()
        {
            this.ChildNodes = new TreeViewNodeCollection(this);
        }

        internal TreeViewNode(object? content, int index, bool hasChildNodes, TreeViewNode? parentNode, int level)
            : this()
        {
            this.Content = content;
            this.Order = index;
            this.hasChildNodes = hasChildNodes;
            this.ParentNode = parentNode;
            this.Level = level;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Gets or sets the data item shown by the node.
        /// </summary>
        public object? Content
        {
            get => this.content;
            set
            {
                if (Equals(this.content, value))
                {
                    return;
                }

                if (this.content is INotifyPropertyChanged oldItem)
                {
                    oldItem.PropertyChanged -= this.Content_PropertyChanged;
                }

                this.content = value;
                if (value is INotifyPropertyChanged newItem)
                {
                    newItem.PropertyChanged += this.Content_PropertyChanged;
                }

                this.OnPropertyChanged(nameof(Content), PropertyChangeNotificationSource.Node);
            }
        }

        public TreeViewNodeCollection ChildNodes { get; }

        public TreeViewNode? ParentNode { get; internal set; }

        public int Level { get; internal set; }

        /// <summary>
        /// Gets the position of the data item in its source when the node was built; clearing a
        /// sort orders by it.
        /// </summary>
        public int Order { get; internal set; }

        public bool IsExpanded
        {
            get => this.isExpanded;
            set
            {
                if (this.isExpanded == value)
                {
                    return;
                }

                this.isExpanded = value;
                ChangeStamp++;
                this.OnPropertyChanged(nameof(IsExpanded), PropertyChangeNotificationSource.IsExpanded);
            }
        }

        /// <summary>
        /// Gets or sets the check state; null when only some of the children are checked.
        /// </summary>
        public bool? IsChecked
        {
            get => this.isChecked;
            set => this.SetIsChecked(value, true);
        }

        public bool HasChildNodes
        {
            get => this.hasChildNodes;
            set
            {
                if (this.hasChildNodes == value)
                {
                    return;
                }

                this.hasChildNodes = value;
                this.OnPropertyChanged(nameof(HasChildNodes), PropertyChangeNotificationSource.Node);
            }
        }

        /// <summary>
        /// Gets or sets whether the expander shows a busy indicator while children load.
        /// </summary>
        public bool ShowExpanderAnimation
        {
            get => this.showExpanderAnimation;
            set
            {
                if (this.showExpanderAnimation == value)
                {
                    return;
                }

                this.showExpanderAnimation = value;
                this.OnPropertyChanged(nameof(ShowExpanderAnimation), PropertyChangeNotificationSource.Node);
            }
        }

        /// <summary>
        /// Gets or sets the data items of the node's children; setting it builds the child nodes
        /// from them (a load-on-demand command gives a node its children this way).
        /// </summary>
        public IEnumerable? ChildItemSource
        {
            get => this.childItemSource;
            set
            {
                this.childItemSource = value;
                this.OnPropertyChanged(nameof(ChildItemSource), PropertyChangeNotificationSource.IsExpanded);
            }
        }

        public bool IsSelected { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the current filter hides the node.
        /// </summary>
        public bool IsFilteredOut
        {
            get => this.isFilteredOut;
            internal set
            {
                if (this.isFilteredOut != value)
                {
                    this.isFilteredOut = value;
                    ChangeStamp++;
                }
            }
        }

        /// <summary>
        /// Gets the number of rows shown below the node while it is expanded.
        /// </summary>
        internal int VisibleNodesCount => this.GetYAmountCache() - (this.IsFilteredOut ? 0 : 1);

        /// <summary>
        /// Sets the check state.
        /// </summary>
        /// <param name="value">The state.</param>
        /// <param name="pushToChildren">Whether children built later take this state.</param>
        internal void SetIsChecked(bool? value, bool pushToChildren)
        {
            this.ShouldUpdateChildNodes = pushToChildren;
            if (this.isChecked == value)
            {
                return;
            }

            this.isChecked = value;
            this.OnPropertyChanged(nameof(IsChecked), PropertyChangeNotificationSource.Node);
        }

        /// <summary>
        /// Gets the number of rows the node takes: itself unless filtered out, and the rows of its
        /// children while expanded.
        /// </summary>
        internal int GetYAmountCache()
        {
            if (this.yAmount < 0 || this.yAmountStamp != ChangeStamp)
            {
                this.yAmount = (this.IsFilteredOut ? 0 : 1) + (this.IsExpanded ? this.GetChildRows() : 0);
                this.yAmountStamp = ChangeStamp;
            }

            return this.yAmount;
        }

        /// <summary>
        /// Gets the number of rows the children of a collapsed node took while it was expanded.
        /// </summary>
        internal int GetYAmountCacheOfCollaspedNode()
        {
            return this.GetChildRows();
        }

        /// <summary>
        /// Drops the cached row count.
        /// </summary>
        internal void SetDirty()
        {
            this.yAmount = -1;
        }

        private int GetChildRows()
        {
            int rows = 0;
            foreach (var child in this.ChildNodes)
            {
                rows += child.GetYAmountCache();
            }

            return rows;
        }

        /// <summary>
        /// Hooks (again) or unhooks the data item's and the children's changes, as the node joins or
        /// leaves a tree.
        /// </summary>
        internal void Listen(bool on)
        {
            if (this.content is INotifyPropertyChanged item)
            {
                item.PropertyChanged -= this.Content_PropertyChanged;
                if (on)
                {
                    item.PropertyChanged += this.Content_PropertyChanged;
                }
            }

            this.ChildNodes.Listen(on);
        }

        private void OnPropertyChanged(string propertyName, PropertyChangeNotificationSource source)
        {
            var args = new PropertyChangedEventArgs(propertyName);
            this.PropertyChanged?.Invoke(this, args);
            this.Owner?.RaiseNodePropertyChanged(this, source, args);
        }

        private void Content_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            this.Owner?.RaiseNodePropertyChanged(this, PropertyChangeNotificationSource.Content, e);
        }
    }
}
