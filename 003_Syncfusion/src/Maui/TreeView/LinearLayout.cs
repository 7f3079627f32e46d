/*
 * Lays out tree view rows in a single vertical column and reuses a pool of TreeViewItemInfo
 * wrappers, one for each row on screen. EnsureItems runs first for the visible line range. It
 * marks items unclaimed, then walks rows from the first visible line until the render height is
 * filled. For each row it keeps the item already bound to that node, recycles an off-screen item
 * or creates a new one, and writes each row height into the container's RowHeights. Items left
 * unclaimed are hidden and get ItemIndex -1. MeasureChildren then widens the horizontal extent,
 * and ArrangeItems places each item at its line origin and starts transform and fade animations
 * for rows after NodeInAnimation. Collection changes shift the stored ItemIndex values, and the
 * refresh and reset methods only flag items dirty so the next EnsureItems pass rebinds them.
 */
namespace Syncfusion.Maui.TreeView
{
    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Devices;
    using Microsoft.Maui.Graphics;
    using Syncfusion.Maui.Core;
    using Syncfusion.Maui.Core.Internals;
    using Syncfusion.Maui.GridCommon.ScrollAxis;
    using Syncfusion.TreeView.Engine;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using VisualElement = Microsoft.Maui.Controls.VisualElement;
    using Microsoft.Maui.Layouts;

    /// <summary>
    /// Represents a linear layout responsible for measuring and arranging TreeView items vertically.
    /// </summary>
    internal class LinearLayout : LayoutBase
    {
        #region Fields

        /// <summary>
        /// Pool of row wrappers, added to only in EnsureItems when no item can be reused; nothing
        /// in this class removes entries. Each item's ItemIndex is its row in the flat RootNode
        /// list, or -1 while it is bound to no row.
        /// </summary>
        private List<TreeViewItemInfo> items;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LinearLayout"/> class.
        /// </summary>
        public LinearLayout()
        {
            // Starts empty, so the first EnsureItems pass adds one extra ItemHeight to the fill
            // limit and creates every row.
            this.items = new List<TreeViewItemInfo>();
        }

        #endregion


        #region Override Methods

        /// <summary>
        /// Places each visible item at its line's origin, using e.Width as every row's width. An
        /// item with no visible line, or whose node is filtered out, is hidden and flagged dirty so
        /// EnsureItems rebinds it. Items with a pending animation type are collected into translate
        /// and fade lists, and one animation run starts after the loop.
        /// </summary>
        internal override void ArrangeItems(Size e)
        {
            double width = 0;
            double height = 0;
            double top = 0;
            double left = 0;
            // Rows at or before the expanding or collapsing node do not move, so their pending
            // animation is dropped further down.
            var nodeInAnimationIndex = this.TreeView.View.RootNode.IndexOf(NodeInAnimation);
            List<TreeViewItem> translateItems = new List<TreeViewItem>();
            List<TreeViewItem> fadeItems = new List<TreeViewItem>();
            for (int n = 0; n < this.items.Count; n++)
            {
                var item1 = this.items[n];
                // Items whose element reports false from CheckItemVisibility are skipped without
                // being arranged or hidden again.
                if (!item1.Element.CheckItemVisibility())
                {
                    continue;
                }

                var line = this.GetVisibleLineInfo(item1.ItemIndex);

                if (line == null)
                {
                    // An item that is being dragged keeps its visibility and clean state even when
                    // its row has no visible line.
                    if (!item1.Element.IsInDragging)
                    {
                        item1.Element.SetItemVisibility(false);
                        item1.IsDirty = true;
                    }
                }
                else
                {
                    if (item1.Node != null && item1.Node.IsFilteredOut)
                    {
                        item1.Element.SetItemVisibility(false);
                        item1.IsDirty = true;
                    }
                    else
                    {
                        // The scroll offset is truncated to an int before it is added. For
                        // example, origin 40 with offset 300.7 gives top 340.
                        top = (double)line.Origin;
                        if (this.TreeView?.TreeNodeContainer?.ScrollOwner != null)
                        {
                            top += (int)this.TreeView.TreeNodeContainer.ScrollOffset;
                        }

                        width = e.Width;
                        height = line.Size;
                        // CurrentItem may hold either the node or its data object, so either match
                        // marks the focus border.
                        item1.IsBorderSelected = this.TreeView?.CurrentItem == item1.Node || this.TreeView?.CurrentItem == item1.Node?.Content;
                        if (item1.TreeNodeView is not null && item1.TreeNodeView.TreeViewItemInfo is not null)
                        {
                            // Hover state is cleared on every arrange pass.
                            item1.TreeNodeView.TreeViewItemInfo.IsMouseHover = false;
                        }

                        item1.Element.Arrange(new Rect(left, top, width, height));

                        //For Binded UI GestureRecognizer Clip doesn't applied while arranging the item.
                        //Hence applying the clip for the entire TreeView item instead of Node level Clip on render.
                        item1.Element.ApplyClip(width, height, this.TreeView);
                        // On Android with energy saver on, no animation is queued. The item's
                        // AnimationType then stays set until EnsureItems clears it.
                        if (this.TreeView.IsAnimationEnabled && item1.AnimationType != AnimationType.None && !((DeviceInfo.Platform == DevicePlatform.Android && Battery.Default.EnergySaverStatus == EnergySaverStatus.On)))
                        {
                            // Rows at or above the animating node are already in place, so they
                            // neither slide nor fade.
                            if (item1.ItemIndex <= nodeInAnimationIndex)
                            {
                                item1.AnimationType = AnimationType.None;
                            }

                            // An item joins the slide list only when no "TransformAnimation" is
                            // already running on the TreeView. Otherwise the item just loses its
                            // animation type at the end of this block.
                            if (item1.AnimationType == AnimationType.Transform && !this.TreeView.AnimationIsRunning("TransformAnimation"))
                            {
                                translateItems.Add(item1.Element);
                            }

                            if (item1.AnimationType == AnimationType.FadeIn && !this.TreeView.AnimationIsRunning("FadeAnimation"))
                            {
                                // Fade items start fully transparent and stay that way until
                                // FadeAnimation raises their opacity.
                                item1.Element.Opacity = 0d;
                                fadeItems.Add(item1.Element);
                            }

                            // Cleared after queuing so each request animates an item at most once.
                            item1.AnimationType = AnimationType.None;
                        }
                    }
                }
            }

            if (this.TreeView.IsAnimationEnabled && (translateItems.Count > 0 || fadeItems.Count > 0))
            {
                // TranslateAnimation takes both lists because the fade runs after the slide
                // finishes.
                TranslateAnimation(translateItems, fadeItems);
                translateItems = null;
            }
            // An animation request lasts for a single arrange pass.
            NodeInAnimation = null;
        }

        /// <inheritdoc/>
        internal override void EnsureItems(VisibleLinesCollection e)
        {
            // With no visible lines there is nothing to realize, and item states are left
            // unchanged.
            if (e.Count <= 0)
            {
                return;
            }

            // First and last visible body line indices. Items whose ItemIndex lies inside this
            // range are never chosen for recycling.
            int startIndex = e[e.FirstBodyVisibleIndex].LineIndex;
            int endIndex = e[e.LastBodyVisibleIndex].LineIndex;

            //Node in animation have to be animated first.
            //Hence doesn't set to false.
            for (var i = 0; i < this.items.Count; i++)
            {
                var item = this.items[i];
                // While a node is animating, pending animation types survive until ArrangeItems.
                // Otherwise they are dropped here.
                if (NodeInAnimation == null)
                {
                    item.AnimationType = AnimationType.None;
                }
                // Dragged items stay claimed, so the hiding loop at the end skips them.
                if (item != null && item.Element != null && !item.Element.IsInDragging)
                {
                    item.IsEnsured = false;
                }
            }
            var lineInfo = e.GetVisibleLineAtLineIndex(startIndex);
            double top = lineInfo.Origin;
            double currentTop = top;
            // Fill limit for the loop below. With an empty pool, one ItemHeight is added. For
            // example, RenderSize 400 and ItemHeight 40 give 440, so starting at top 0 with
            // 40-high rows, eleven rows are created.
            double maxViewHeight = this.TreeView.TreeNodeContainer.ScrollRows.RenderSize;
            if (this.items.Count == 0)
            {
                maxViewHeight = maxViewHeight + this.TreeView.ItemHeight;
            }
            double translatedHeight = 0;

            int index;

            // Row heights set inside the loop are batched until ResumeUpdates, and UpdateScrollBar
            // follows once all heights are in place.
            this.TreeView.TreeNodeContainer.RowHeights.SuspendUpdates();

            // currentTop adds up the heights of the rows handled so far. The loop ends when the
            // viewport is filled or the last row is reached.
            for (index = startIndex; currentTop < maxViewHeight && index <= this.TreeView.TreeNodeContainer.RowCount - 1; index++)
            {
                var itemType = GetItemType();

                TreeViewNode node = null;
                bool showExpanderAnimation = false;
                int itemIndex = 0;
                bool hasChildNode = false;
                int level = 0;
                TreeViewItemInfo treeViewItem = null;

                // Empty view: the existing empty-view item is reused if there is one. Otherwise
                // treeViewItem stays null and a new item is created below.
                if (itemType == TreeViewItemType.EmptyView)
                {
                    if (this.items.Count > 0)
                    {
                        for (var j = 0; j < this.items.Count; j++)
                        {
                            var item = this.items[j];
                            if (item.ItemType == TreeViewItemType.EmptyView)
                            {
                                treeViewItem = item;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // In this flat layout GetItemIndex returns the row unchanged, so itemIndex
                    // equals index.
                    itemIndex = GetItemIndex(index, out int index1);
                    var rootNode = this.TreeView.View.RootNode;

                    if (rootNode.Count > itemIndex)
                    {
                        node = rootNode[itemIndex];
                        if (node == null)
                        {
                            // Skipped rows add no height to currentTop, so the loop may walk
                            // further rows to fill the viewport.
                            continue;
                        }
                        hasChildNode = node.HasChildNodes;
                        level = node.Level;
                        showExpanderAnimation = node.ShowExpanderAnimation;
                    }
                    else
                    {
                        continue;
                    }

                    for (var j = 0; j < this.items.Count; j++)
                    {
                        var item = this.items[j];
                        // Looks for an item already showing this node with the same item type and
                        // child-node state.
                        if (item != null && item.Node == node && item.ItemType == itemType && item.Node.HasChildNodes == hasChildNode && node.ShowExpanderAnimation == showExpanderAnimation)
                        {
                            // The node moved to a different row, so the item is flagged dirty and
                            // is rebound and repositioned below.
                            if (item.ItemIndex != index && item.Element != null && !item.Element.IsInDragging)
                            {
                                item.IsDirty = true;
                            }
                            treeViewItem = item;
                            break;
                        }
                    }

                    // A clean item already on this row only needs its stored height counted, and
                    // it stays claimed.
                    if (treeViewItem != null && !treeViewItem.IsDirty)
                    {
                        currentTop += this.TreeView.TreeNodeContainer.RowHeights[index];
                        treeViewItem.IsEnsured = true;
                        continue;
                    }

                    if (treeViewItem == null)
                    {
                        // Returns null when nothing suitable is free, and a new item is then
                        // created.
                        treeViewItem = this.RecycleTreeViewItem(index, endIndex, itemType, hasChildNode, level);
                    }
                }

                if (treeViewItem != null)
                {
                    // UpdateTreeViewItem rebinds a matched-dirty or recycled item to this row and
                    // node.
                    this.UpdateTreeViewItem(treeViewItem, index, itemType, node);
                }
                else
                {
                    // New items are added to the pool and are reused in later passes.
                    treeViewItem = this.CreateTreeViewItem(index, itemType, node);
                    this.items.Add(treeViewItem);
                }
                // Stores the row's height in RowHeights and advances the fill position by that
                // height.
                currentTop += this.SetRowHeight(treeViewItem, translatedHeight);
            }
            
            this.TreeView.TreeNodeContainer.RowHeights.ResumeUpdates();

            this.TreeView.TreeNodeContainer.UpdateScrollBar();

            // Items not claimed in this pass are hidden and unbound. ItemIndex -1 lies below any
            // start index, so RecycleTreeViewItem can pick them up later.
            for (var i = 0; i < this.items.Count; i++)
            {
                var item = this.items[i];
                if (!item.IsEnsured)
                {
                    item.Element.SetItemVisibility(false);
                    item.ItemIndex = -1;
                }
            }
        }

        /// <inheritdoc/>
        internal override void UpdateRowCount()
        {
            // One row for the empty view, otherwise one row for each node in the flat RootNode
            // list.
            if (this.TreeView != null && this.TreeView.View != null && this.TreeView.View.RootNode != null && this.TreeView.TreeNodeContainer != null)
            {
                if (SfTreeViewHelper.ShowEmptyView(this.TreeView))
                {
                    this.TreeView.TreeNodeContainer.RowCount = 1;
                }
                else
                {
                    this.TreeView.TreeNodeContainer.RowCount = this.TreeView.View.RootNode.Count;
                }
            }
        }

        /// <inheritdoc/>
        internal override TreeViewItemInfoBase GetItemInfo(object data)
        {
            // Resolves data to its node and returns the first item that is bound to a row
            // (ItemIndex 0 or more) and shows that node.
            if (data != null)
            {
                for (var i = 0; i < this.items.Count; i++)
                {
                    var item = this.items[i];

                    var node = this.TreeView.View.RootNode.GetNode(data, false);

                    if (item.ItemIndex >= 0 && item.Node == node)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <inheritdoc/>
        internal override TreeViewItemInfoBase GetItemInfo(TreeViewNode node)
        {
            // Matches by node alone, so this can also return an item that is currently unbound
            // (ItemIndex -1).
            if (node != null)
            {
                for (var i = 0; i < this.items.Count; i++)
                {
                    var item = this.items[i];

                    if (item.Node == node)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <inheritdoc/>
        internal override int GetItemIndex(int index, out int level)
        {
            // Flat layout: level is always 1 and the row index is returned unchanged.
            level = 1;
            return index;
        }

        /// <inheritdoc/>
        internal override void RefreshTreeViewItem(object data, TreeViewItemInfoBase itemInfo = null)
        {
            // Accepts either a node or a data object and looks up the node when needed. The item
            // is only marked dirty, and the actual refresh happens in the next EnsureItems pass.
            if (itemInfo == null)
            {
                var node = data as TreeViewNode;

                if (node == null && this.TreeView.View != null)
                {
                    node = this.TreeView.View.RootNode.GetNode(data, false);
                }

                itemInfo = this.GetItemInfo(node);
            }

            if (itemInfo != null)
            {
                itemInfo.IsDirty = true;
            }
        }

        /// <inheritdoc/>
        internal override void RefreshTreeViewItems(int visibleIndex = -1)
        {
            if (this.TreeView == null || this.items == null)
            {
                return;
            }

            for (var i = 0; i < this.items.Count; i++)
            {
                var item = this.items[i];

                // -1 marks every item. Any other value marks only the item bound to that row.
                if (visibleIndex == -1 || item.ItemIndex == visibleIndex)
                {
                    item.IsDirty = true;
                }
            }
        }

        /// <inheritdoc/>
        internal override void ResetTreeViewItems()
        {
            if (this.items != null)
            {
                for (var i = 0; i < this.items.Count; i++)
                {
                    var item = this.items[i];
                    // Unbinding every item and marking it dirty makes the next EnsureItems pass
                    // rebind or recycle all of them.
                    item.ItemIndex = -1;
                    item.IsDirty = true;
                }
            }
        }

        /// <inheritdoc/>
        internal override void ResetTreeViewItems(TreeViewItemType itemType, bool refreshView = false)
        {
            if (this.items != null)
            {
                for (var i = 0; i < this.items.Count; i++)
                {
                    var item = this.items[i];

                    // Only items of the given type are flagged, and refreshView decides whether
                    // their node view is rebuilt.
                    if (item.ItemType == itemType)
                    {
                        item.IsDirty = true;
                        item.NeedToReloadNodeView = refreshView;
                    }
                }
            }
        }

        /// <inheritdoc/>
        internal override void ResetContentViewItems()
        {
            if (this.items != null)
            {
                for (var i = 0; i < this.items.Count; i++)
                {
                    var item = this.items[i];
                    item.IsDirty = true;
                    // Every item rebuilds its content view when it is next updated.
                    item.NeedToReloadContentView = true;
                }
            }
        }

        /// <inheritdoc/>
        internal override void UpdateSelectedItems()
        {
            if (this.items != null)
            {
                for (var i = 0; i < this.items.Count; i++)
                {
                    var item = this.items[i];
                    // Only selected items redraw their selection view.
                    if (item.IsSelectedItem)
                    {
                        item.InvalidateSelectedItemView();
                    }
                }
            }
        }

        /// <inheritdoc/>
        internal override void UpdateTreeViewItemSize(TreeViewItemInfoBase item)
        {
            // An unbound item has no row whose height could change.
            if (item.ItemIndex < 0)
            {
                return;
            }

            // Reload and relayout happen only when the stored row height actually changed.
            if (this.SetRowHeightForDynamicChange((TreeViewItemInfo)item))
            {
                item.NeedToReloadNodeView = true;
                item.IsDirty = true;
                this.TreeView.TreeNodeContainer?.InvalidateForceLayout(false);
            }
        }

        /// <inheritdoc/>
        internal override void UpdateFocusBorderItems()
        {
            if (this.items != null)
            {
                for (var i = 0; i < this.items.Count; i++)
                {
                    var item = this.items[i];
                    if (item.IsBorderSelected)
                    {
                        (item.Element as SfView)?.InvalidateDrawable();
                        (item.TreeNodeView.ContentView as SfView).InvalidateDrawable();
                    }
                }
            }
        }

        internal override void MeasureChildren()
        {
            // Resets the horizontal extent before measuring. Android uses AvailableWidth. Other
            // platforms use the scroll owner's width, or AvailableWidth when that width is still
            // negative. The loop below can only grow it, up to the widest item.
            if (this.TreeView != null && this.TreeView.TreeNodeContainer != null && this.TreeView.TreeNodeContainer.ScrollOwner != null)
            {
                this.TreeView.TreeNodeContainer.HorizontalExtent = DeviceInfo.Platform == DevicePlatform.Android ? this.TreeView.AvailableWidth : this.TreeView.TreeNodeContainer.ScrollOwner.Width < 0 ? this.TreeView.AvailableWidth : this.TreeView.TreeNodeContainer.ScrollOwner.Width;
            }

            double availableWidth = 0;
            double height = 0;

            for (var i = 0; i < this.items.Count; i++)
            {
                var item = this.items[i];

                // Skips items that are unclaimed, unbound, off-screen or filtered out, matching
                // the items ArrangeItems hides.
                if (!item.IsEnsured || item.ItemIndex == -1)
                {
                    continue;
                }

                var line = this.GetVisibleLineInfo(item.ItemIndex);
                if (line == null)
                {
                    continue;
                }

                if (item.Node != null && item.Node.IsFilteredOut)
                {
                    continue;
                }

                availableWidth = DeviceInfo.Platform == DevicePlatform.Android ? this.TreeView.AvailableWidth : this.TreeView.TreeNodeContainer.ScrollOwner.Width;
                height = line.Size;
                // With horizontal scrolling the width is unconstrained, so an item can report a
                // width wider than the viewport and widen the extent.
                var size = item.Element.Measure(this.TreeView.EnableHorizontalScrolling ? double.PositiveInfinity : availableWidth, height);
                this.TreeView.TreeNodeContainer.HorizontalExtent = Math.Max(size.Width, this.TreeView.TreeNodeContainer.HorizontalExtent);
            }
        }

        internal bool SetRowHeightForDynamicChange(TreeViewItemInfo itemInfo)
        {
            double height = 0;
            // Non-node rows (the empty view) start from 0 here, while SetRowHeight(item, double)
            // starts them from AvailableHeight.
            if (itemInfo.ItemType == TreeViewItemType.Node)
            {
                height = this.TreeView.ItemHeight;
            }

            return this.SetRowHeight(itemInfo, itemInfo.ItemIndex, ref height);
        }

        /// <inheritdoc/>
        internal override void ProcessCollectionChanged(NotifyCollectionChangedAction action, int index, int count)
        {
            // Insert: items at or after index move down by count. For example, adding 2 at index 3
            // turns row 5 into 7 and leaves row 2 unchanged.
            if (action == NotifyCollectionChangedAction.Add)
            {
                for (var i = 0; i < this.items.Count; i++)
                {
                    var item = this.items[i];
                    if (item.ItemIndex >= index)
                    {
                        item.ItemIndex = item.ItemIndex + count;
                    }
                }
            }
            else if (action == NotifyCollectionChangedAction.Remove)
            {
                // Remove: items inside [index, index+count) are unbound, and later items move up
                // by count. For example, removing 2 at index 3 turns rows 3 and 4 into -1 and row
                // 6 into 4.
                for (var i = 0; i < this.items.Count; i++)
                {
                    var item = this.items[i];
                    if (item.ItemIndex >= index)
                    {
                        if (item.ItemIndex < index + count)
                        {
                            item.ItemIndex = -1;
                        }
                        else
                            item.ItemIndex = item.ItemIndex - count;
                    }
                }
            }
        }

        internal override void WireMeasureInvalidateEvent()
        {
            if (items != null)
            {
                // Hooks measure-invalidated notifications only for items whose content is a
                // TreeNodeView. The unwire method below mirrors this.
                foreach (TreeViewItemInfo item in this.items)
                {
                    if (item.Element != null && item.Element.Content != null && item.Element.Content is TreeNodeView content)
                        content.HookDescendantMeasureInvalidated(item.Element.Content);
                }
            }
        }

        internal override void UnWireMeasureInvalidateEvent()
        {
            if (items != null)
            {
                foreach (TreeViewItemInfo item in this.items)
                {
                    if (item.Element != null && item.Element.Content != null && item.Element.Content is TreeNodeView content)
                        content.UnHookDescendantMeasureInvalidated(item.Element.Content);
                }
            }
        }
     
        /// <summary>
        /// Slides the rows below the animating node from an offset of ItemHeight times yAmount back
        /// to 0 over 350 ms, then fades in. When the node is expanded, yAmount is minus its visible
        /// node count. For example, 3 visible nodes with ItemHeight 40 start the rows at -120. When
        /// collapsed, a cached amount is used. With no translate items, only the fade runs.
        /// </summary>
        private void TranslateAnimation(List<TreeViewItem> translateItems, List<TreeViewItem> fadeItems)
        {
            if (translateItems.Count > 0)
            {
                // Without an animating node no offset can be computed, so no slide starts.
                if (NodeInAnimation == null)
                {
                    return;
                }
                int yAmount = 0;
                if (NodeInAnimation.IsExpanded)
                {
                    yAmount = -(NodeInAnimation.VisibleNodesCount);
                }
                else
                {
                    yAmount = NodeInAnimation.GetYAmountCacheOfCollaspedNode();
                }
                var height = this.TreeView.ItemHeight * yAmount;

                var translateAnimation = new Animation(tranlateY =>
                {
                    translateItems.ForEach(item => item.TranslationY = tranlateY);

                }, height, 0);
                // 16 ms ticks, linear, 350 ms. The finished callback starts the fade.
                translateAnimation.Commit(this.TreeView, "TransformAnimation", rate: 16, length: 350, easing: Easing.Linear,
                finished: (finalValue, cancelled) => TransformAnimationCompleted(finalValue, cancelled, translateItems, fadeItems));
            }
            else
            {
                FadeAnimation(fadeItems);
            }
        }

        /// <summary>
        /// Raises opacity of the queued items from 0 to 1 over 150 ms with SinIn easing.
        /// </summary>
        private void FadeAnimation(List<TreeViewItem> fadeItems)
        {
            var fadeAnimation = new Animation(fade =>
            {
                fadeItems.ForEach(item => item.Opacity = fade);

            }, 0, 1);

            fadeAnimation.Commit(this.TreeView, "FadeAnimation", rate: 16, length: 150, easing: Easing.SinIn, finished: (finalValue, cancelled) => FadeAnimationCompleted(finalValue, cancelled, fadeItems));
        }

        private void TransformAnimationCompleted(double finalValue, bool cancelled, List<TreeViewItem> translateItems, List<TreeViewItem> fadeItems)
        {
            // A cancelled slide puts rows back at offset 0. The fade still starts afterwards.
            if (cancelled)
            {
                translateItems.ForEach(item => item.TranslationY = 0);
            }
            translateItems = null;
            if (fadeItems?.Count > 0)
                FadeAnimation(fadeItems);

        }

        private void FadeAnimationCompleted(double finalValue, bool cancelled, List<TreeViewItem> fadeItems)
        {
            // A cancelled fade forces full opacity so rows do not stay partly transparent.
            if (cancelled)
            {
                fadeItems.ForEach(item => item.Opacity = 1);
            }
            fadeItems = null;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Candidates are items unclaimed in this pass whose row lies outside the visible range,
        /// and startIndex receives the row being filled. While a node animates, the first candidate
        /// that is unbound or at or after that node's row ends the search with null, which makes
        /// EnsureItems create a new item. Otherwise the item must match the type, child-node state
        /// and level.
        /// </summary>
        private TreeViewItemInfo RecycleTreeViewItem(int startIndex, int endIndex, TreeViewItemType itemType, bool isParentNode, int nodeLevel)
        {
            if (this.items != null)
            {
                for (var i = 0; i < this.items.Count; i++)
                {
                    var item = this.items[i];
                    if (!item.IsEnsured && (item.ItemIndex < startIndex || item.ItemIndex > endIndex))
                    {
                        // The result is -1 when no node is animating, which turns off the early
                        // null return below.
                        var nodeInAnimationIndex = NodeInAnimation != null ? this.TreeView?.View?.RootNode?.IndexOf(NodeInAnimation) : -1;
                        if (nodeInAnimationIndex != -1 && (item.ItemIndex == -1 || nodeInAnimationIndex <= item.ItemIndex))
                        {
                            return null;
                        }
                        if (item.ItemType == itemType && item != null && item.Node?.HasChildNodes == isParentNode && item.Node?.Level == nodeLevel)
                        {
                            return item;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Node rows start from ItemHeight and the empty view from AvailableHeight (0 without a
        /// TreeView). The overload below may change this height and stores it. The final height is
        /// returned so EnsureItems can advance currentTop.
        /// </summary>
        private double SetRowHeight(TreeViewItemInfo itemInfo, double translatedHeight)
        {
            var index = itemInfo.ItemIndex;
            double height = 0;
            if (itemInfo.ItemType == TreeViewItemType.Node)
            {
                var nodeHeight = this.TreeView.ItemHeight;
                this.SetRowHeight(itemInfo, index, ref nodeHeight);
                height = nodeHeight;
            }
            else if (itemInfo.ItemType == TreeViewItemType.EmptyView)
            {
                var emptyViewHeight = this.TreeView != null ? this.TreeView.AvailableHeight:0;
                this.SetRowHeight(itemInfo, index, ref emptyViewHeight);
                height = emptyViewHeight;
            }
            return height;
        }

        /// <summary>
        /// In Dynamic mode, non-empty-view rows use their auto-fit height with a floor of 34. For
        /// example, auto-fit 20 becomes 34 and 50 stays 50. QueryNodeSize can then change the value
        /// by ref. RowHeights is written only when the value differs, and true reports that change.
        /// </summary>
        private bool SetRowHeight(TreeViewItemInfo itemInfo, int nodeIndex, ref double cachedHeight)
        {
            var lineInfo = this.TreeView.TreeNodeContainer.RowHeights;

            if (this.TreeView.NodeSizeMode == TreeViewNodeSizeMode.Dynamic && itemInfo.ItemType != TreeViewItemType.EmptyView)
            {
                cachedHeight = itemInfo.GetAutoFitNodeHeight(itemInfo, this.TreeView);
                cachedHeight = Math.Max(34d, cachedHeight);
            }

            this.QueryNodeSize(nodeIndex, ref cachedHeight, itemInfo);

            if (lineInfo[nodeIndex] != cachedHeight)
            {
                lineInfo.SetRange(nodeIndex, nodeIndex, cachedHeight);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every row in a pass gets the same type: EmptyView whenever the empty view is shown,
        /// otherwise Node.
        /// </summary>
        private TreeViewItemType GetItemType()
        {
            if (this.TreeView != null && SfTreeViewHelper.ShowEmptyView(this.TreeView))
            {
                return TreeViewItemType.EmptyView;
            }
            else
                return TreeViewItemType.Node;
        }

        #endregion
    }
}
