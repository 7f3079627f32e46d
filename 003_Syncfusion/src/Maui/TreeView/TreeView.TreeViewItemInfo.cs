/*
 * Holds the per-node container state behind a tree view item: the node, the owning tree view, the
 * rendered element and its node view, plus reload flags, index, selection, hover and focus-border
 * states. The index, selection, hover and border setters return early when the value is unchanged.
 * Otherwise they push the change out through UpdatePropertyChanged, a text-color update or a
 * refresh of the expander's accessibility text. GetAutoFitNodeHeight measures the content view
 * against the width left after indentation and the expander. TreeViewItemInfo starts with its node
 * view marked for reload.
 */
using Syncfusion.Maui.Core;
using Syncfusion.TreeView.Engine;
using Microsoft.Maui.Controls;
using Syncfusion.Maui.GridCommon.ScrollAxis;
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// This base class acts as the item container information 
    /// </summary>
    public class TreeViewItemInfoBase : ITreeItemView
    {
        #region Fields

        private bool isSelectedItem;

        #endregion

        #region Internal Properties

        /// <summary>Gets or sets a value indicating whether the node view needs to be reloaded.</summary>
        internal bool NeedToReloadNodeView { get; set; }

        internal bool NeedToReloadExpanderView { get; set; }

        internal bool NeedToReloadContentView { get; set; }

        internal bool IsDirty { get; set; }

        internal bool IsEnsured { get; set; }

        /// <summary>
        /// Gets the item type.
        /// </summary>
        internal TreeViewItemType ItemType { get; set; }

        /// <summary>
        /// Starts at -1, which the setter treats as having no position, so only a real index can
        /// restore a dragged item's opacity.
        /// </summary>
        private int itemIndex = -1;
        /// <summary>Gets or sets the index of the item.</summary>
        internal int ItemIndex
        {
            get
            {
                return itemIndex;
            }
            set
            {
                if (value == itemIndex)
                    return;

                itemIndex = value;
                // A hidden element (opacity 0) whose info is the node being dragged becomes
                // visible again once it receives a real index.
                if(itemIndex != -1 && Element != null && Element.Opacity == 0 && TreeView != null && TreeView.DragAndDropController != null && TreeView.DragAndDropController.DraggedNode == this)
                {
                    this.Element.Opacity = 1;
                }
                // Runs on every index change so the expander's semantic description carries the
                // new index.
                UpdateSemanticProperties();
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="TreeViewItemInfoBase" /> is selected.
        /// </summary>
        public bool IsSelectedItem
        {
            get
            {
                return isSelectedItem;
            }
            internal set
            {
                if (value == isSelectedItem)
                    return;

                // One assignment writes both the node's IsSelected and the backing field, keeping
                // the two in step.
                Node.IsSelected = isSelectedItem = value;
                // Without an ItemsSource, the text color is switched here to reflect the new
                // selection state.
                if (this.TreeView.ItemsSource == null)
                {
                    // Update the text color
                    this.TreeNodeView.UpdateTextColor(IsSelectedItem);
                }
                // Property change notification for selected item
                Element?.UpdatePropertyChanged(nameof(IsSelectedItem));
            }
        }

        /// <summary>
        /// Gets the node.
        /// </summary>
        public TreeViewNode Node { get; internal set; }

        /// <summary>
        /// Gets the treeView.
        /// </summary>
        public SfTreeView TreeView { get; internal set; }

        /// <summary>
        /// Gets the treeViewNode.
        /// </summary>
        public TreeViewItem Element { get; internal set; }

        #endregion

        #region Internal properties

        private bool isMouseHover;
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="TreeViewItemInfoBase" /> is hovered.
        /// </summary>
        internal bool IsMouseHover
        {
            get
            {
                return this.isMouseHover;
            }
            set
            {
                if (isMouseHover == value)
                    return;

                isMouseHover = value;
                Element.UpdatePropertyChanged(nameof(IsMouseHover));
            }
        }

        private bool isBorderSelected;

        internal bool IsBorderSelected
        {
            get
            {
                return this.isBorderSelected;
            }
            set
            {
                if (value == this.isBorderSelected)
                    return;

                // The element may be null before it is attached, so notification is skipped in
                // that case.
                isBorderSelected = value;
                Element?.UpdatePropertyChanged(nameof(IsBorderSelected));
            }
        }

        #endregion

        #region Internal Methods

        internal TreeNodeView TreeNodeView { get; set; }

        internal AnimationType AnimationType { get; set; }

        internal void UpdateSemanticProperties()
        {
            // Accessibility text is set only for the default expander, with no ExpanderTemplate,
            // and only once a node view exists. For example, SemanticDescription "Tree" at index 3
            // gives "Tree Item3 Expander".
            if (this.TreeView.ExpanderTemplate == null && this.TreeNodeView != null)
            {
                SemanticProperties.SetDescription(this.TreeNodeView.ExpanderView, this.TreeView.SemanticDescription + " Item" + this.ItemIndex.ToString() + " Expander");
                // The hint names the action a double tap would take, so an expanded node
                // advertises collapsing.
                if (Node.IsExpanded)
                {
                    SemanticProperties.SetHint(this.TreeNodeView.ExpanderView, "  Double tap to Collapse");
                }
                else
                {
                    SemanticProperties.SetHint(this.TreeNodeView.ExpanderView, "  Double tap to expand");
                }
            }
        }

        /// <summary>
        /// Redraws both the item element and its content view so a selection change shows in each.
        /// </summary>
        internal void InvalidateSelectedItemView()
        {
            if (this.TreeNodeView == null)
                return;

            if (this.TreeView.ItemsSource == null)
            {
                // Update the text color
                this.TreeNodeView.UpdateTextColor(IsSelectedItem);
            }

            Element?.InvalidateDrawable();
            this.TreeNodeView?.ContentView?.InvalidateDrawable();
        }

        /// <summary>
        /// Returns 0 when the node view, its content view, the tree view or the content is missing,
        /// so callers get no height rather than an error.
        /// </summary>
        internal double GetAutoFitNodeHeight(TreeViewItemInfoBase e, SfTreeView m)
        {
            double nodeHeight = 0;
            if (e.TreeNodeView == null || e.TreeNodeView.ContentView == null || e.TreeView == null)
            {
                return nodeHeight;
            }

            var treeViewInfo = e.TreeView;

            // Horizontal space taken before the content is Level times Indentation plus
            // ExpanderWidth; level 2, indentation 20 and expander 30 give 70.
            double indentationWidth = e.Node.Level * treeViewInfo.Indentation;
            double expanderWidth = treeViewInfo.ExpanderWidth;
            double currentIndent = indentationWidth + expanderWidth;
            var content = e.TreeNodeView.ContentView.Content;

            if (content != null)
            {
                // The width is rounded before subtracting, so an AvailableWidth of 300.4 with a 70
                // indent leaves 230. The height is unbounded so the content reports its natural
                // height.
                var availableSize = new Size(System.Math.Round(e.TreeView.AvailableWidth) - currentIndent, double.PositiveInfinity);
                // With horizontal scrolling the width is unbounded too, so content is measured
                // without wrapping.
                if (m.EnableHorizontalScrolling)
                {
                    availableSize.Width = double.PositiveInfinity;
                }

                nodeHeight = content.Measure(availableSize.Width, availableSize.Height).Height;
                return nodeHeight;
            }
            return nodeHeight;
        }
        #endregion    
    }

    /// <summary>
    /// This class acts as the item container information 
    /// </summary>
    public class TreeViewItemInfo : TreeViewItemInfoBase
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="TreeViewItemInfo" /> class.
        /// </summary>
        public TreeViewItemInfo()
        {
            // A new item info needs its node view built on first use, so it starts flagged for
            // reload.
            this.NeedToReloadNodeView = true;
        }

        #endregion
    }
}
