using Microsoft.Maui.Controls;
using Syncfusion.Maui.GridCommon.ScrollAxis;
using Syncfusion.TreeView.Engine;
using Syncfusion.Maui.Core;
using Microsoft.Maui;
using System.Collections.Specialized;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the class that is used to generate and maintain the TreeViewItems.
    /// </summary>
    /// <remarks>
    /// Number of TreeViewItems generated depends on control's height.
    /// </remarks>
    internal abstract class LayoutBase
    {
        #region properties

        internal SfTreeView TreeView { get; set; }

        internal TreeViewNode NodeInAnimation { get; set; }
        #endregion

        #region Fields
        /// <summary>
        /// Position and target line for a pending scroll request; -1 means nothing is pending.
        /// </summary>
        internal ScrollToPosition ScrollToPosition;
        internal int ScrollIndex = -1;
        #endregion
        #region internal Methods
        internal abstract void ProcessCollectionChanged(NotifyCollectionChangedAction action, int oldStartIndex, int newIndex);

        internal abstract void UpdateTreeViewItemSize(TreeViewItemInfoBase item);

        /// <summary>
        /// Ensure treeviewitems in given visible lines.
        /// </summary>
        /// <param name="visibleLines">Visible lines to ensure</param>
        internal abstract void EnsureItems(VisibleLinesCollection visibleLines);

        /// <summary>
        /// Arranges the children.
        /// </summary>
        internal abstract void ArrangeItems(Size size);

        internal abstract void WireMeasureInvalidateEvent();

        internal abstract void UnWireMeasureInvalidateEvent();

        /// <summary>
        /// Updates the row count.
        /// </summary>
        internal abstract void UpdateRowCount();

        /// <summary>
        /// Refreshes the tree view items.
        /// </summary>
        /// <param name="nodeIndex">Node index to scroll after refresh</param>
        internal abstract void RefreshTreeViewItems(int nodeIndex = -1);

        /// <summary>
        /// Gets the item info associated with the given tree node.
        /// </summary>
        /// <param name="dataItem">The data item.</param>
        /// <returns></returns>
        internal abstract TreeViewItemInfoBase GetItemInfo(object dataItem);

        ///  <summary>
        /// Gets the item info.
        ///  </summary>
        ///  <param name="node">The node.</param>
        ///  <returns></returns>
        internal abstract TreeViewItemInfoBase GetItemInfo(TreeViewNode node);

        /// <summary>
        /// Returns the item index for <see cref="TreeViewItem" /> and also returns the target index. 
        /// </summary>
        /// <param name="itemIndex">The item index.</param>
        /// <param name="targetIndex">The target index.</param>
        /// <returns></returns>
        internal abstract int GetItemIndex(int itemIndex, out int targetIndex);

        /// <summary>
        /// Refreshes the given item.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="item">The item.</param>
        internal abstract void RefreshTreeViewItem(object node, TreeViewItemInfoBase? item = null);

        /// <summary>
        /// Resets the items.
        /// </summary>
        internal abstract void ResetTreeViewItems();

        /// <summary>
        /// Resets the items of the specified type.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="cleanupItem"></param>
        internal abstract void ResetTreeViewItems(TreeViewItemType item, bool cleanupItem = false);

        /// <summary>
        /// Resets the header items.
        /// </summary>
        internal abstract void ResetContentViewItems();

        /// <summary>
        /// Updates the selected items.
        /// </summary>
        internal abstract void UpdateSelectedItems();

        /// <summary>
        /// Updates the focus border items.
        /// </summary>
        internal abstract void UpdateFocusBorderItems();
        #endregion
        #region Methods
        internal VisibleLineInfo GetVisibleLineInfo(int lineIndex)
        {
            // Returns null when the tree, node container or scroll rows are not available yet.
            return TreeView?.TreeNodeContainer?.ScrollRows?.GetVisibleLineAtLineIndex(lineIndex);
        }

        internal VisibleLinesCollection GetVisibleLines()
        {
            return TreeView?.TreeNodeContainer?.ScrollRows?.GetVisibleLines();
        }

        /// <summary>
        /// Returns null when there is no tree or item generator. Otherwise the item type decides
        /// between the empty-view and node factory methods.
        /// </summary>
        internal TreeViewItemInfo CreateTreeViewItem(int node, TreeViewItemType itemType, TreeViewNode data)
        {
            if (TreeView != null && TreeView.ItemGenerator != null)
            {
                if (itemType == TreeViewItemType.EmptyView)
                {
                    return TreeView.ItemGenerator.CreateEmptyViewItem(node);
                }
                else
                {
                    return TreeView.ItemGenerator.CreateNodeItem(node, data);
                }
            }

            return null;
        }

        /// <summary>
        /// Does nothing when there is no tree or item generator.
        /// </summary>
        internal void UpdateTreeViewItem(TreeViewItemInfoBase container, int index, TreeViewItemType itemType,
            TreeViewNode data)
        {
            if (TreeView != null && TreeView.ItemGenerator != null)
            {
                if (itemType == TreeViewItemType.EmptyView)
                {
                    TreeView.ItemGenerator.UpdateEmptyViewItem(container, index);
                }
                else
                {
                    TreeView.ItemGenerator.UpdateNodeItem(container, index, data);
                }
            }
        }
        /// <summary>
        /// Called before calculating the node height. An opportunity to intercept the default height calculation and provide a customized height.
        /// </summary>
        /// <param name="nodeindex"></param>
        /// <param name="nodeHeight"></param>
        /// <param name="treeNodeInfo"></param>
        /// <returns></returns>
        internal bool QueryNodeSize(int nodeindex, ref double nodeHeight, TreeViewItemInfo treeNodeInfo)
        {
            // Returns false without raising the event when the tree reports that node size should
            // not be queried. Otherwise it returns true even if no handler changed the height.
            if (!TreeView.CanQueryNodeSize())
                return false;

            QueryNodeSizeEventArgs queryNodeSize = new QueryNodeSizeEventArgs
            {
                Node = treeNodeInfo.Node,
                Height = nodeHeight,
                TreeNodeInfo = treeNodeInfo
            };

            // Handlers receive the default height and may replace it. The replacement only counts
            // when they mark the args Handled.
            TreeView.RaiseQueryNodeSize(queryNodeSize);

            if (queryNodeSize.Handled)
            {
                nodeHeight = queryNodeSize.Height;
            }

            return true;
        }

        /// <summary>
        /// Validate the scrolling index and bring the node into view
        /// </summary>
        internal void ValidateAndScroll()
        {
            if (TreeView == null || ScrollIndex == -1)  // No need of validation if the ScrollIndex is negative
                return;

            VisibleLineInfo lastRow = null;
            // The last body line is kept separately to detect a target row that is only partly
            // visible.
            lastRow = this.TreeView.TreeNodeContainer.ScrollRows.LastBodyVisibleLine;

            var rows = this.TreeView.TreeNodeContainer;
            VisibleLinesCollection visibleElements = rows.ScrollRows.GetVisibleLines();
            if (visibleElements.Count > 0)
            {
                // Visible lines can include non-body lines, so the range uses the first and last
                // body line indices rather than the collection ends.
                var firstBodyIndex = visibleElements[visibleElements.FirstBodyVisibleIndex].LineIndex;
                var lastIndex = visibleElements[visibleElements.LastBodyVisibleIndex].LineIndex;
                // Scrolls when the target lies outside the visible body range, or when it is the
                // last visible row but clipped. A target past lastIndex is treated as in view when
                // the last row of the tree is already visible.
                if (!(ScrollIndex >= firstBodyIndex && (ScrollIndex <= lastIndex || lastIndex == rows.RowCount - 1)) || (lastRow != null && lastRow.LineIndex == ScrollIndex && (int)lastRow.ClippedCornerExtent > 0))
                {
                    // ScrollIndex is deliberately left set on this path so the next pass can check
                    // again whether the row actually landed in view.
                    this.TreeView.BringIntoView(ScrollIndex, ScrollToPosition, true);
                }
                else if (ScrollIndex != -1 && this.TreeView.NodeSizeMode == TreeViewNodeSizeMode.Dynamic)
                {
                    // In Dynamic sizing, always validate the scrollIndex based on actual row size;
                    this.TreeView.BringIntoView(ScrollIndex, ScrollToPosition, true);
                    // Dynamic row heights may change once items are measured, so the scroll is
                    // issued again even when the row looks visible, and only then cleared.
                    ScrollIndex = -1;
                }
                else
                {
                    // The target is already fully visible, so the pending request is cleared.
                    ScrollIndex = -1;
                }
            }
        }

        /// <summary>
        /// Measure the children's layout.
        /// </summary>
        internal virtual void MeasureChildren()
        {
        }
        #endregion
    }
}
