using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// Handles a property change of a node anywhere in a tree.
    /// </summary>
    internal delegate void NodePropertyChangedEventHandler(TreeViewNode node, PropertyChangeNotificationSource source, PropertyChangedEventArgs e);

    /// <summary>
    /// The child nodes of a node, or the root nodes of a tree. Property and collection changes of
    /// every node below are relayed up to the root collection.
    /// </summary>
    public class TreeViewNodeCollection : ObservableCollection<TreeViewNode>, IDisposable
    {
        private bool isSuspended;
        private bool hasPendingChanges;
        private IEnumerable? childItems;

        public TreeViewNodeCollection()
        {
        }

        public TreeViewNodeCollection(TreeViewNode? parentNode)
        {
            this.ParentNode = parentNode;
        }

        /// <summary>
        /// Raised for a property change of any node in the tree below this collection.
        /// </summary>
        internal event NodePropertyChangedEventHandler? NodePropertyChanged;

        /// <summary>
        /// Raised for a change of this collection or of any child collection below it; the sender
        /// is the collection that changed.
        /// </summary>
        internal event NotifyCollectionChangedEventHandler? NodeCollectionChanged;

        /// <summary>
        /// Gets the node whose children these are; null for the root nodes.
        /// </summary>
        internal TreeViewNode? ParentNode { get; }

        /// <summary>
        /// Gets or sets the view that built the nodes from <see cref="ChildItems"/>.
        /// </summary>
        internal TreeCollectionView? View { get; set; }

        /// <summary>
        /// Gets the rows the nodes took before the change a reset reports (counted at Suspend or Clear).
        /// </summary>
        internal int OldRows { get; private set; }

        /// <summary>
        /// Gets or sets the data items the nodes are built from; changes of an observable source
        /// are carried over to the nodes while the collection is not suspended.
        /// </summary>
        internal IEnumerable? ChildItems
        {
            get => this.childItems;
            set
            {
                if (this.childItems is INotifyCollectionChanged oldSource)
                {
                    oldSource.CollectionChanged -= this.ChildItems_CollectionChanged;
                }

                this.childItems = value;
                if (value is INotifyCollectionChanged newSource)
                {
                    newSource.CollectionChanged += this.ChildItems_CollectionChanged;
                }
            }
        }

        /// <summary>
        /// Holds back change notifications, and ignores source changes, until <see cref="Resume"/>.
        /// </summary>
        public void Suspend()
        {
            this.OldRows = this.isSuspended ? this.OldRows : this.Rows();
            this.isSuspended = true;
        }

        /// <summary>
        /// Ends a suspension; changes made meanwhile are reported as one reset.
        /// </summary>
        public void Resume()
        {
            this.isSuspended = false;
            if (this.hasPendingChanges)
            {
                this.hasPendingChanges = false;
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public void Dispose()
        {
            this.ChildItems = null;
            foreach (var node in this)
            {
                node.Listen(false);
            }
        }

        /// <summary>
        /// Hooks (again) or unhooks the source's changes and, down the tree, the nodes' data items.
        /// </summary>
        internal void Listen(bool on)
        {
            if (this.childItems is INotifyCollectionChanged source)
            {
                source.CollectionChanged -= this.ChildItems_CollectionChanged;
                if (on)
                {
                    source.CollectionChanged += this.ChildItems_CollectionChanged;
                }
            }

            foreach (var node in this)
            {
                node.Listen(on);
            }
        }

        internal void RaiseNodePropertyChanged(TreeViewNode node, PropertyChangeNotificationSource source, PropertyChangedEventArgs e)
        {
            this.NodePropertyChanged?.Invoke(node, source, e);
            this.ParentNode?.Owner?.RaiseNodePropertyChanged(node, source, e);
        }

        protected override void InsertItem(int index, TreeViewNode item)
        {
            this.Attach(item);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, TreeViewNode item)
        {
            this.Detach(this[index]);
            this.Attach(item);
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this.Detach(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            this.OldRows = this.isSuspended ? this.OldRows : this.Rows();
            foreach (var node in this)
            {
                this.Detach(node);
            }

            base.ClearItems();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            TreeViewNode.ChangeStamp++;
            if (this.ParentNode != null && (e.Action == NotifyCollectionChangedAction.Add || (e.Action == NotifyCollectionChangedAction.Remove && this.Count == 0)))
            {
                this.ParentNode.HasChildNodes = this.Count > 0;
            }

            if (this.isSuspended)
            {
                this.hasPendingChanges = true;
                return;
            }

            base.OnCollectionChanged(e);
            this.RaiseNodeCollectionChanged(this, e);
        }

        private void RaiseNodeCollectionChanged(TreeViewNodeCollection sender, NotifyCollectionChangedEventArgs e)
        {
            this.NodeCollectionChanged?.Invoke(sender, e);
            this.ParentNode?.Owner?.RaiseNodeCollectionChanged(sender, e);
        }

        private void Attach(TreeViewNode node)
        {
            node.Listen(true);
            node.Owner = this;
            node.ParentNode = this.ParentNode;
            SetLevel(node, this.ParentNode == null ? 0 : this.ParentNode.Level + 1);
        }

        private void Detach(TreeViewNode node)
        {
            if (node.Owner == this)
            {
                node.Owner = null;
                node.Listen(false);
            }
        }

        private int Rows() => this.Sum(node => node.GetYAmountCache());

        private static void SetLevel(TreeViewNode node, int level)
        {
            node.Level = level;
            foreach (var child in node.ChildNodes)
            {
                SetLevel(child, level + 1);
            }
        }

        private void ChildItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (!this.isSuspended)
            {
                this.View?.ProcessSourceCollectionChanged(this, e);
            }
        }
    }
}
