/*
 * Runs drag and drop of items inside an SfTreeView. A gesture handler feeds it the started,
 * running and completed touch states, and it moves the dragged nodes within the tree's node
 * structure or within its bound source collections. When a drag starts, it picks the dragged
 * nodes, raises a cancellable dragging event, and builds a floating popup placed at the touch
 * point. Each move converts the touch into tree-view coordinates and raises the event again. It
 * then drives auto-scrolling and, while no scroll is running, picks the row under the touch, a
 * drop position and a timer that expands a collapsed target. Completion raises dropping and drop
 * events around the actual move, then resets all per-drag state, including the auto-scroller and
 * node container cached at start.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.GridCommon.ScrollAxis;
using Syncfusion.TreeView.Engine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Provides helper methods to handle dragging and dropping.
    /// </summary>
    public class DragAndDropController
    {
        /// <summary>
        /// The point value on which user touch the view
        /// </summary>
        internal Microsoft.Maui.Graphics.Point TreeViewTouchPoint = new Microsoft.Maui.Graphics.Point(-1, -1);      

        /// <summary>
        /// Stores the last y position within the tree view.
        /// </summary>
        internal double LastTreeViewY = -1;

        /// <summary>
        /// The field to store the dragged node  
        /// </summary>
        internal TreeViewItemInfoBase? DraggedNode;

        /// <summary>
        /// The drop position of node to be drop
        /// </summary>
        internal DropPosition ItemDropPosition;

        /// <summary>
        /// Used to handle multi node selection for item dragging
        /// </summary>
        internal List<TreeViewNode>? DraggedNodes;

        /// <summary>
        /// Touch point in node-container coordinates: the dragged element's bounds origin plus the
        /// touch offset inside it, before scroll offsets are removed.
        /// </summary>
        Microsoft.Maui.Graphics.Point containerPoint;

        /// <summary>
        /// Backing field of TargetNode; assign through the property so that the affected rows get
        /// redrawn.
        /// </summary>
        TreeViewItemInfoBase? targetNode;

        /// <summary>
        /// Rounded badge holding the dragged-item count. LayoutPopup uses half its desired size to
        /// enlarge and shift the popup, and returns without arranging anything while this is null.
        /// </summary>
        SfNumericBorder? countLabelBorder;

        bool canAutoExpand = true;
        /// <summary>
        /// Three seconds: how long a collapsed row must stay the DropAsChild target before the
        /// timer expands it.
        /// </summary>
        TimeSpan autoExpandDelay = new TimeSpan(0, 0, 0, 3);
        /// <summary>
        /// Created from the tree view's dispatcher on the first drag start after each reset and set
        /// to null by ResetDragging, so every drag gets a fresh timer.
        /// </summary>
        Microsoft.Maui.Dispatching.IDispatcherTimer? autoExpandTimer;
        /// <summary>
        /// Tracks whether the expand timer is running and, with autoExpandNode, for which row, so
        /// ProcessAutoExpand can stop it when the target or the position changes.
        /// </summary>
        bool isAutoExpandTimerRunning;
        TreeViewItemInfoBase? autoExpandNode;
        /// <summary>
        /// Taken from the tree view at drag start by SetValues and cleared by ClearValues. While it
        /// is null, a move still raises the dragging event but updates neither the drop position
        /// nor the popup.
        /// </summary>
        AutoScroller? autoScroller;
        /// <summary>
        /// Last position reported to the dragging event; the dropping and drop events reuse it
        /// because completion receives no point.
        /// </summary>
        Microsoft.Maui.Graphics.Point dropPoint;
        /// <summary>
        /// Node container cached for the current drag. Its scroll rows map a y value to a row, and
        /// its offsets and extents feed coordinates, popup layout and auto-scrolling.
        /// </summary>
        TreeNodeContainer? treeNodeContainer;

        /// <summary>
        /// Initializes a new instance of the <see cref="DragAndDropController"/> class.
        /// </summary>
        /// <param name="e"><see cref="SfTreeView"/> to be used for <see cref="DragAndDropController"/>.</param>
        public DragAndDropController(SfTreeView e)
        {
            // When this stays null, HandleTouchInteraction takes the tree from the first item it
            // receives.
            TreeView = e;
        }

        /// <summary>
        /// Gets a value indicating whether the current target node is expanded automatically while dragging.
        /// </summary>
        public bool CanAutoExpand
        {
            get { return canAutoExpand; }
        }

        /// <summary>
        /// Gets the delay to expand the current target node while dragging.
        /// </summary>
        public TimeSpan AutoExpandDelay
        {
            get { return autoExpandDelay; }
        }

        /// <summary>
        /// Row redrawn and cleared on the next real target change. It is set only for a DropAsChild
        /// target that is a selected item while full-row selection is off.
        /// </summary>
        internal TreeViewItemInfoBase? PreviousTargetNode { get; set; }

        /// <summary>
        /// True only between an accepted drag start and the reset; moves and completion are ignored
        /// while it is false.
        /// </summary>
        internal bool IsInDragging { get; set; }

        /// <summary>
        /// Floating popup shown during a drag. InitializePopup creates it and adds it to the tree
        /// view's children; HidePopupView removes it and sets it to null.
        /// </summary>
        internal DragView? DragView { get; set; }

        internal SfTreeView? TreeView { get; set; }

        internal TreeViewItemInfoBase? TargetNode
        {
            get
            {
                return targetNode;
            }
            set
            {
                // Only a real change redraws the old target and the remembered previous target,
                // which clears their drop indication.
                if (targetNode != value)
                {
                    // The dragged row itself is not redrawn when it stops being the target.
                    if (targetNode != null && targetNode.Element != null && targetNode != DraggedNode)
                    {
                        targetNode.Element.InvalidateDrawable();
                    }

                    if (PreviousTargetNode != null && PreviousTargetNode.Element != null)
                    {
                        PreviousTargetNode.Element.InvalidateDrawable();
                        PreviousTargetNode = null;
                    }

                    targetNode = value;
                }

                // Runs even when the same value is assigned again, so each move redraws the
                // current target. SetDropPosition sets ItemDropPosition before assigning, so this
                // redraw and the check below see the new position.
                if (targetNode != null && targetNode.Element != null && targetNode != DraggedNode)
                {
                    targetNode.Element.InvalidateDrawable();

                    // Remembered so that this selected row, drawn here for a child drop, is
                    // redrawn once the target moves away.
                    if (ItemDropPosition == DropPosition.DropAsChild && targetNode.IsSelectedItem == true && TreeView != null && !TreeView.FullRowSelect)
                    {
                        PreviousTargetNode = targetNode;
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches one gesture sample: e is the item under the gesture, m its status, n the
        /// touch point relative to that item's element, and x the position handed to the dragging
        /// event. Statuses other than started, running and completed are ignored.
        /// </summary>
        internal void HandleTouchInteraction(TreeViewItemInfoBase e, Microsoft.Maui.GestureStatus m, Microsoft.Maui.Graphics.Point n, Microsoft.Maui.Graphics.Point x)
        {
            if (TreeView == null)
            {
                TreeView = e.TreeView;
            }

            switch (m)
            {
                case Microsoft.Maui.GestureStatus.Started:
                    ProcessDragStarted(e, n, x);
                    break;

                case Microsoft.Maui.GestureStatus.Running:
                    ProcessDragging(n, x);
                    break;

                case Microsoft.Maui.GestureStatus.Completed:
                    ProcessDragEnded();
                    break;
            }
        }

        /// <summary>
        /// Puts the popup's top-left corner at the touch point and gives it the popup's desired
        /// size, so the popup must be measured first. Returns Rect.Zero when the drag, popup or
        /// container is not set up.
        /// </summary>
        internal Microsoft.Maui.Graphics.Rect GetDragItemLayoutRect()
        {
            Microsoft.Maui.Graphics.Rect bounds = Microsoft.Maui.Graphics.Rect.Zero;

            if (TreeView == null || DraggedNode == null || DraggedNode.Element == null || DragView == null || treeNodeContainer == null)
            {
                return bounds;
            }

            var desireSize = DragView.DesiredSize;

            var actualX = TreeViewTouchPoint.X;
            // In right-to-left layout, x is mirrored across the tree width: width 400 and touch x
            // 100 give 300.
            bounds.X = TreeView.IsRTL ? TreeView.Width - actualX : actualX;
            bounds.Y = TreeViewTouchPoint.Y;
            bounds.Width = desireSize.Width;
            bounds.Height = desireSize.Height;

            return bounds;
        }

        /// <summary>
        /// Finds the row under y and splits it into quarters: the top quarter means drop above, the
        /// middle half drop as child, and the bottom quarter drop below. It then rejects positions
        /// the data cannot take and shows or hides the invalid-drop icon. Returns at once for a
        /// negative y or when any drag piece is missing.
        /// </summary>
        internal void SetDropPosition(double y)
        {
            if (y < 0 || TreeView == null || treeNodeContainer == null || treeNodeContainer.ScrollRows == null || TreeView.LayoutManager == null || DragView == null || DraggedNode == null)
            {
                return;
            }

            // Null when y lies past the last visible row; the outer else branch then clears both
            // the position and the target.
            VisibleLineInfo? visibleLine = treeNodeContainer.ScrollRows.GetVisibleLineAtPoint(y, false, false);
            if (visibleLine != null)
            {
                // Hovering over the dragged row's own line gives no valid drop.
                if (DraggedNode.ItemIndex != visibleLine.LineIndex)
                {
                    double origin = visibleLine.Origin;
                    // Example: Origin 100 and Size 40 give splits at 110 and 130, so a touch y of
                    // 105 drops above, 120 drops as child and 135 drops below. The comparisons use
                    // the stored touch y, which ProcessDragging also passes in as y.
                    double split1AsChild = origin + visibleLine.Size / 4;
                    double split2AsChild = origin + ((visibleLine.Size / 4) * 3);
                    if (TreeViewTouchPoint.Y < split1AsChild)
                    {
                        ItemDropPosition = DropPosition.DropAbove;
                    }
                    else if (TreeViewTouchPoint.Y >= split1AsChild && TreeViewTouchPoint.Y <= split2AsChild)
                    {
                        ItemDropPosition = DropPosition.DropAsChild;
                    }
                    else if (TreeViewTouchPoint.Y > split2AsChild)
                    {
                        ItemDropPosition = DropPosition.DropBelow;
                    }
                }
                else
                {
                    ItemDropPosition = DropPosition.None;
                }

                if (TreeView.View != null)
                {
                    TreeViewNode? node = null;

                    TopLevelNode? rootNode = TreeView.View.RootNode;

                    // The line index also indexes the root node's rows. A line beyond its count
                    // leaves the previous target in place.
                    if (rootNode != null && rootNode.Count > visibleLine.LineIndex)
                    {
                        node = rootNode[visibleLine.LineIndex];
                        TargetNode = TreeView.LayoutManager.GetItemInfo(node);
                    }

                    // Validation needs the dragged node's ChildNodes and a target.
                    if (DraggedNodes != null && DraggedNode.Node != null && DraggedNode.Node.ChildNodes != null && TargetNode != null)
                    {
                        TreeViewNode? itemNode = TargetNode.Node;
                        // Both start at the target node. dragNode then serves either as the node
                        // whose child source, or whose parent's source, gets checked, or as a
                        // cursor climbing up from the target.
                        TreeViewNode? dragNode = TargetNode.Node;

                        // With hierarchy descriptors on a nested bound view, the check is by type:
                        // each dragged node's content must fit the list that would receive it. The
                        // first node that does not fit sets None and stops the loop.
                        if (TreeView.HierarchyPropertyDescriptors != null && TreeView.HierarchyPropertyDescriptors.Count > 0 && TreeView.View is TreeNestedCollectionView nestedView)
                        {
                            foreach (TreeViewNode? node1 in DraggedNodes)
                            {
                                if (ItemDropPosition == DropPosition.DropAsChild)
                                {
                                    // For a child drop, the receiving list is the target's child
                                    // source, found through the target's descriptor. No descriptor
                                    // means there is nowhere to put children.
                                    HierarchyPropertyDescriptor? descriptor = SfTreeViewHelper.GetHierarchyPropertyDescriptor(TreeView, dragNode);
                                    if (descriptor == null)
                                    {
                                        ItemDropPosition = DropPosition.None;
                                        break;
                                    }

                                    IEnumerable? source = nestedView.GetChildSource(dragNode.Content, descriptor.ChildPropertyName, dragNode, false);

                                    IList? sourceInstance = SfTreeViewHelper.GetSourceListCollection(source);

                                    if (!IsAssignable(sourceInstance, node1))
                                    {
                                        ItemDropPosition = DropPosition.None;
                                        break;
                                    }
                                }
                                else if (ItemDropPosition == DropPosition.DropBelow || ItemDropPosition == DropPosition.DropAbove)
                                {
                                    // Above or below a nested target, the receiving list is the
                                    // child source of the target's parent.
                                    if (dragNode != null && dragNode.ParentNode != null)
                                    {
                                        HierarchyPropertyDescriptor? descriptor = SfTreeViewHelper.GetHierarchyPropertyDescriptor(TreeView, dragNode.ParentNode);
                                        if (descriptor != null)
                                        {
                                            IEnumerable? source = nestedView.GetChildSource(dragNode.ParentNode.Content, descriptor.ChildPropertyName, dragNode.ParentNode, false);

                                            IList? sourceInstance = SfTreeViewHelper.GetSourceListCollection(source);

                                            if (!IsAssignable(sourceInstance, node1))
                                            {
                                                ItemDropPosition = DropPosition.None;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A top-level target receives siblings into the view's
                                        // root source collection.
                                        if (TreeView.View is TreeQueryableCollectionView unboundView)
                                        {
                                            IList? sourceInstance = SfTreeViewHelper.GetSourceListCollection(unboundView.Source);

                                            if (!IsAssignable(sourceInstance, node1))
                                            {
                                                ItemDropPosition = DropPosition.None;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Otherwise the target's ancestor chain, target included, is walked.
                            // If it contains any dragged node, the drop would place a node inside
                            // itself or its own subtree, so the position becomes None. The break
                            // leaves only the while loop, but nothing later in the loop resets the
                            // position.
                            foreach (TreeViewNode? node1 in DraggedNodes)
                            {
                                dragNode = itemNode;
                                if (node1 != null)
                                {
                                    while (dragNode != null)
                                    {
                                        if (dragNode == node1)
                                        {
                                            ItemDropPosition = DropPosition.None;
                                            break;
                                        }

                                        dragNode = dragNode.ParentNode;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                ItemDropPosition = DropPosition.None;
                TargetNode = null;
            }

            // Shows the invalid-drop icon exactly when the final position is None.
            if (DragView.InvalidDropLabel != null)
            {
                DragView.InvalidDropLabel.IsVisible = ItemDropPosition == DropPosition.None;
            }
        }

        /// <summary>
        /// Measures and arranges the popup. The built-in look is measured within 80% of the tree
        /// width and 48 units of height. A custom DragItemTemplate is measured without limits and
        /// placed at the touch rectangle unchanged.
        /// </summary>
        internal void LayoutPopup()
        {
            if (TreeView != null && DragView != null && treeNodeContainer != null)
            {
                double maxWidth = TreeView.Width * 0.8;

                if (TreeView.DragItemTemplate == null)
                {
                    DragView.Measure(maxWidth, 48);
                }
                else
                {
                    DragView.Measure(double.PositiveInfinity, double.PositiveInfinity);
                }

                var bounds = GetDragItemLayoutRect();

                double width = 0, height = 0, x = 0, y = 0;

                if (TreeView.DragItemTemplate == null)
                {
                    if (countLabelBorder == null)
                    {
                        return;
                    }

                    // The count badge sits half outside the popup's top-right corner, so half its
                    // size is added. An 18 by 18 badge adds 9 to width and height and lifts y by
                    // 9: a 200 by 48 popup at y 60 is arranged 209 by 57 at y 51.
                    double widthOffset = countLabelBorder.DesiredSize.Width / 2;
                    double heightOffset = countLabelBorder.DesiredSize.Height / 2;

                    width = bounds.Width + widthOffset;
                    height = bounds.Height + heightOffset;
                    x = Math.Max(0, bounds.X);
                    y = bounds.Y - heightOffset;

                    // A tree width of 500 gives a limit of 400; a wider popup is capped at 400
                    // plus the badge offset.
                    if (width > maxWidth)
                    {
                        width = maxWidth + widthOffset;
                    }

                    // Shifts the popup left so its right edge stays within the container's
                    // horizontal extent, without going below x 0.
                    if (bounds.X + width > treeNodeContainer.HorizontalExtent)
                    {
                        x = Math.Max(0, treeNodeContainer.HorizontalExtent - width);
                    }
                }
                else
                {
                    width = bounds.Width;
                    height = bounds.Height;
                    x = bounds.X;
                    y = bounds.Y;
                }

                DragView.Arrange(new Microsoft.Maui.Graphics.Rect(x, y, width, height));
            }
        }

        /// <summary>
        /// Called after each drop-position update. A running timer is stopped when the target
        /// changed or the position is no longer DropAsChild. A collapsed target under DropAsChild
        /// then gets the timer set to AutoExpandDelay and started.
        /// </summary>
        void ProcessAutoExpand()
        {
            if (autoExpandTimer == null || TargetNode == null)
            {
                return;
            }

            if (autoExpandNode != null && isAutoExpandTimerRunning == true && (autoExpandNode != TargetNode || ItemDropPosition != DropPosition.DropAsChild))
            {
                autoExpandTimer.Stop();
                isAutoExpandTimerRunning = false;
                autoExpandNode = null;
            }

            TreeViewNode? node = TargetNode.Node;

            if (ItemDropPosition == DropPosition.DropAsChild && node != null && node.IsExpanded == false && CanAutoExpand == true)
            {
                autoExpandNode = TargetNode;
                autoExpandTimer.Interval = AutoExpandDelay;
                // Each start attaches the tick handler; ResetAutoExpandTimer detaches one
                // subscription after a tick or when the drag ends.
                autoExpandTimer.Tick += AutoExpandTimer_Tick;
                autoExpandTimer.Start();
                isAutoExpandTimerRunning = true;
            }
        }

        /// <summary>
        /// Fires once the delay has passed. It expands the waiting node, then stops the timer, so
        /// each start yields at most one expansion.
        /// </summary>
        void AutoExpandTimer_Tick(object? sender, EventArgs e)
        {
            if (TreeView != null && autoExpandNode != null)
            {
                TreeView.ExpandNode(autoExpandNode.Node);

                TreeViewItemInfoBase? item = DraggedNode;
                // When the dragged item's ItemIndex is -1 after the expansion, its element is
                // hidden with opacity 0; ResetDragging restores opacity 1.
                if (item != null && item.ItemIndex == -1 && item.Element != null)
                {
                    item.Element.Opacity = 0;
                }
            }

            ResetAutoExpandTimer();
        }

        /// <summary>
        /// Clears the waiting node, stops the timer and detaches the tick handler. The timer object
        /// itself is kept until ResetDragging drops it.
        /// </summary>
        void ResetAutoExpandTimer()
        {
            autoExpandNode = null;
            if (autoExpandTimer != null)
            {
                autoExpandTimer.Stop();
                isAutoExpandTimerRunning = false;
                autoExpandTimer.Tick -= AutoExpandTimer_Tick;
            }
        }

        /// <summary>
        /// Starts a drag unless one is already running. It caches the container and auto-scroller,
        /// records the dragged nodes, flags the element, makes the dragged item the first target
        /// and raises the Start event. A Cancel from that event returns before IsInDragging is set,
        /// so later running and completed samples do nothing; otherwise the popup is built and
        /// placed.
        /// </summary>
        void ProcessDragStarted(TreeViewItemInfoBase e, Microsoft.Maui.Graphics.Point m, Microsoft.Maui.Graphics.Point n)
        {
            if (TreeView == null || IsInDragging == true)
            {
                return;
            }

            if (autoExpandTimer == null)
            {
                // Created once per drag, because ResetDragging sets it to null.
                autoExpandTimer = TreeView.Dispatcher.CreateTimer();
            }

            // Must run before SetTouchPosition and InitializePopup, which both need the cached
            // node container.
            SetValues();

            DraggedNode = e;
            DraggedNodes = GetDraggingNodes(e);

            if (e != null && e.Element != null)
            {
                e.Element.IsInDragging = true;
            }

            // Because TargetNode equals DraggedNode here, the setter does not redraw it.
            TargetNode = DraggedNode;

            SetTouchPosition(m);

            ItemDraggingEventArgs args = new ItemDraggingEventArgs()
            {
                Action = DragAction.Start,
                Position = n,
                DraggingNodes = DraggedNodes,
                DropPosition = DropPosition.None
            };

            if (TargetNode != null)
            {
                args.TargetNode = TargetNode.Node;
            }

            TreeView.RaiseItemDraggingEvent(args);
            dropPoint = n;

            if (args.Cancel)
            {
                return;
            }

            IsInDragging = true;

            // Starts with no valid drop, so the popup first shows the invalid-drop icon.
            ItemDropPosition = DropPosition.None;

            InitializePopup(e);

            LayoutPopup();
        }

        /// <summary>
        /// Handles one move. The touch point is updated and the event raised on every move. A
        /// handler setting Handled stops processing there, skipping scroll, target and popup
        /// updates. While auto-scrolling is active, the drop position and the popup stay as they
        /// were.
        /// </summary>
        void ProcessDragging(Microsoft.Maui.Graphics.Point e, Microsoft.Maui.Graphics.Point m)
        {
            if (IsInDragging == false)
            {
                return;
            }

            if (TreeView == null || treeNodeContainer == null || DraggedNode == null || DraggedNode.Element == null)
            {
                return;
            }

            SetTouchPosition(e);

            ItemDraggingEventArgs args = new ItemDraggingEventArgs()
            {
                Action = DragAction.Dragging,
                Position = m,
                DraggingNodes = DraggedNodes,
                DropPosition = ItemDropPosition
            };

            if (TargetNode != null)
            {
                args.TargetNode = TargetNode.Node;
            }

            TreeView.RaiseItemDraggingEvent(args);

            dropPoint = m;

            if (args.Handled)
            {
                return;
            }

            ProcessAutoScrolling();

            if (autoScroller != null && autoScroller.IsInAutoScrolling == false)
            {
                SetDropPosition(TreeViewTouchPoint.Y);

                ProcessAutoExpand();

                LayoutPopup();

                // A Cancel during a move ends the whole drag without a drop.
                if (args.Cancel)
                {
                    ResetDragging();
                }
            }
        }

        /// <summary>
        /// Raises Dropping with the last drag position. Unless that is cancelled, it moves the data
        /// and then raises Drop with Handled and Cancel cleared. The drag is reset either way.
        /// </summary>
        void ProcessDragEnded()
        {
            if (IsInDragging && TreeView != null)
            {
                ItemDraggingEventArgs args = new ItemDraggingEventArgs()
                {
                    Position = dropPoint,
                    DraggingNodes = DraggedNodes,
                    DropPosition = ItemDropPosition
                };

                if (TargetNode != null)
                {
                    args.TargetNode = TargetNode.Node;
                }

                args.Action = DragAction.Dropping;
                TreeView.RaiseItemDraggingEvent(args);

                if (!args.Cancel)
                {
                    int index = 0;

                    if (TargetNode != null)
                    {
                        // With no target, index 0 is used; ProcessOnDrop still refuses a None
                        // position.
                        index = TargetNode.ItemIndex;
                    }

                    ProcessOnDrop(index);
                    args.Action = DragAction.Drop;
                    args.Handled = false;
                    args.Cancel = false;

                    TreeView.RaiseItemDraggingEvent(args);
                }

                ResetDragging();
            }
        }

        /// <summary>
        /// Ends a drag. It removes the popup, stops auto-scrolling and the expand timer, and
        /// returns every per-drag field to its starting value so the next drag builds fresh state.
        /// </summary>
        void ResetDragging()
        {
            HidePopupView();

            IsInDragging = false;

            if (DraggedNode != null && DraggedNode.Element != null)
            {
                DraggedNode.Element.IsInDragging = false;
            }

            if (TreeView != null && autoScroller != null)
            {
                autoScroller.StopTimer();
            }

            if (isAutoExpandTimerRunning == true)
            {
                ResetAutoExpandTimer();
            }

            LastTreeViewY = -1;

            TreeViewTouchPoint = new Point(-1, -1);

            containerPoint = new Point(-1, -1);

            dropPoint = new Point(-1, -1);

            // Undoes the hiding done by the auto-expand tick.
            if (DraggedNode != null && DraggedNode.Element != null && DraggedNode.Element.Opacity == 0)
            {
                DraggedNode.Element.Opacity = 1;
            }

            DraggedNode = null;

            DraggedNodes = null;

            // Runs after DraggedNode is null, so the setter redraws the old target even when that
            // target was the dragged row.
            TargetNode = null;

            autoExpandTimer = null;

            ClearValues();
        }

        /// <summary>
        /// e is relative to the dragged element. Example: an element at y 200 with touch y 10 gives
        /// container y 210, and a scroll offset of 150 turns that into tree-view y 60. X also
        /// subtracts horizontal scroll but is clamped at 0, while y can go negative when dragging
        /// above the view.
        /// </summary>
        void SetTouchPosition(Microsoft.Maui.Graphics.Point e)
        {
            if (DraggedNode != null && DraggedNode.Element != null && TreeView != null && treeNodeContainer != null)
            {
                var itemX = DraggedNode.Element.Bounds.X;
                var itemY = DraggedNode.Element.Bounds.Y;

                containerPoint = new Point(itemX + e.X, itemY + e.Y);

                double vOffset = treeNodeContainer.ScrollOffset;

                TreeViewScrollView? scrollView = treeNodeContainer.ScrollOwner;
                var scrollX = scrollView?.ScrollX ?? 0;

                TreeViewTouchPoint.X = Math.Max(0, containerPoint.X - scrollX);

                TreeViewTouchPoint.Y = (containerPoint.Y - vOffset);
            }
        }

        /// <summary>
        /// Builds the popup once per drag. It creates a DragView with content from the node's text,
        /// the ItemTemplate or the DragItemTemplate, binds it through the item generator and adds
        /// it to the tree view.
        /// </summary>
        void InitializePopup(TreeViewItemInfoBase e)
        {
            if (TreeView != null && treeNodeContainer != null)
            {
                if (e != null && e.Element != null)
                {
                    if (DragView == null)
                    {
                        DragView = new DragView(TreeView);
                        TreeViewNode node = e.Node;

                        TreeView.SetTargetNodeStyle();
                        var dragItemTemplate = TreeView.GetDataTemplate(e, false);

                        if (TreeView.DragItemTemplate == null)
                        {
                            // With no template at all, the popup shows the content's ToString in a
                            // label.
                            if (TreeView.ItemTemplate == null && node != null && node.Content != null)
                            {
                                SfTreeViewItemLabel text = new SfTreeViewItemLabel();
                                text.Text = node.Content.ToString();
                                DragView.Children.Add(CreateDragPopupUI(text));
                            }
                            else
                            {
                                var item = dragItemTemplate.CreateContent();
                                var view = item as View;

                                DragView.Children.Add(CreateDragPopupUI(view!));
                            }
                        }
                        else
                        {
                            // A custom drag template is added bare, without the wrapper that holds
                            // the invalid-drop icon and the count badge.
                            var item = TreeView.DragItemTemplate.CreateContent();
                            var itemView = item as View;

                            DragView.Children.Add(itemView);
                        }

                        if (TreeView.ItemGenerator != null)
                        {
                            DragView.BindingContext = TreeView.ItemGenerator.GetViewBindingContext(e);
                        }

                        TreeView.Children.Add(DragView);
                        DragView.IsVisible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the item view for the built-in look: a glass container holds the popup grid, with
        /// the invalid-drop icon in an auto-width first column and the item in a star column. A
        /// count badge is laid over the top-right corner when more than one node is dragged.
        /// Returns an empty grid when there is no DragView, and also when the popup grid is
        /// missing.
        /// </summary>
        View CreateDragPopupUI(View e)
        {
            SfGrid content = new SfGrid();

            if (DragView == null)
            {
                return content;
            }

            GlassContentView view = new GlassContentView();
            if (TreeView != null)
            {
                view.IsLiquidGlassEffectEnabled = TreeView.EnableLiquidGlassEffect;
            }

            var itemGrid = DragView.DragPopupGrid;

            if (itemGrid != null)
            {
                itemGrid.HorizontalOptions = LayoutOptions.Center;
                itemGrid.VerticalOptions = LayoutOptions.Center;

                DragView.InvalidDropLabel = new SfIconLabel() { Text = "\ue79e", FontFamily= "MauiMaterialAssets",VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 12, 0), FontSize = 18, IsVisible = false , VerticalOptions = LayoutOptions.Center };
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });

                if (TreeView != null)
                {
                    itemGrid.HeightRequest = TreeView.ItemHeight;
                }

                itemGrid.Add(DragView.InvalidDropLabel, 0, 0);

                SfGrid itemContent = new SfGrid();
                itemContent.VerticalOptions = LayoutOptions.Center;
                itemContent.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                itemContent.Children.Add(e);

                itemGrid.Add(itemContent, 1, 0);

                // Created for every built-in popup, so LayoutPopup's null check passes. It is
                // added to the visual tree only when two or more nodes are dragged.
                countLabelBorder = new SfNumericBorder() { HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Start, Stroke = Colors.Transparent, Margin = new Thickness(0, -5, -5, 0), HeightRequest = 18, WidthRequest = 18, StrokeThickness = 0 };
                countLabelBorder.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle() { CornerRadius = new CornerRadius(50) };

                DragView.DraggingItemsCountLabel = new SfItemCountLabel() { FontSize = 12, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };

                countLabelBorder.Content = DragView.DraggingItemsCountLabel;

                view.Content = itemGrid;

                content.Children.Add(view);

                if (DraggedNodes != null && DraggedNodes.Count > 1 && DragView.DraggingItemsCountLabel != null)
                {
                    content.Children.Add(countLabelBorder);

                    // Example: dragging three selected rows shows 3.
                    DragView.DraggingItemsCountLabel.Text = DraggedNodes.Count.ToString();
                }

                if (DragView.InvalidDropLabel != null)
                {
                    DragView.InvalidDropLabel.IsVisible = ItemDropPosition == DropPosition.None;
                }
            }

            return content;
        }

        /// <summary>
        /// Removes the popup from the tree view and drops it and its parts, so the next drag builds
        /// a new one.
        /// </summary>
        void HidePopupView()
        {
            if (TreeView != null && DragView != null && treeNodeContainer != null)
            {
                if (TreeView.Children.Contains(DragView))
                {
                    DragView.IsVisible = false;
                    TreeView.Children.Remove(DragView);
                }

                countLabelBorder = null;

                DragView.DraggingItemsCountLabel = null;
                DragView.InvalidDropLabel = null;
                DragView.DragPopupGrid = null;
                DragView = null;
            }
        }

        /// <summary>
        /// When the dragged item's content is selected, returns the node of every selected item, in
        /// SelectedItems order; otherwise only the dragged node. Contents with no node are skipped,
        /// and missing selection or view pieces give an empty list.
        /// </summary>
        List<TreeViewNode>? GetDraggingNodes(TreeViewItemInfoBase e)
        {
            List<TreeViewNode> draggedNodes = new List<TreeViewNode>();

            TreeViewNode? node = e.Node;

            if (node == null || TreeView == null || TreeView.SelectionController == null || TreeView.View == null || TreeView.View.RootNode == null)
            {
                return draggedNodes;
            }

            var mainContent = TreeView.SelectionController.ResolveTreeNodeContent(node.Content);

            var selectedCollection = TreeView.SelectedItems;

            if (selectedCollection != null && selectedCollection.Contains(mainContent))
            {
                foreach (var content in selectedCollection)
                {
                    node = TreeView.View.RootNode.GetNode(content, false);

                    if (node != null)
                    {
                        draggedNodes.Add(node);
                    }
                }
            }
            else
            {
                draggedNodes.Add(node);
            }

            return draggedNodes;
        }

        /// <summary>
        /// Decides on each move whether the auto-scroller runs and in which direction. The top zone
        /// is ScrollMargin high; the bottom zone also includes the popup height. Example: with tree
        /// height 600, margin 20 and a popup 48 high, downward scrolling starts once the touch y
        /// reaches 532, provided content remains below.
        /// </summary>
        void ProcessAutoScrolling()
        {
            if (TreeView != null && autoScroller != null && DragView != null && treeNodeContainer != null)
            {
                TreeCollectionView? view = TreeView.View;

                double itemY = TreeViewTouchPoint.Y;

                double itemX = TreeViewTouchPoint.X;

                double treeViewHeight = TreeView.Bounds.Height;

                double treeViewWidth = TreeView.Bounds.Width;

                double upperScrollLimit = autoScroller.ScrollMargin;

                bool allowOutsideScroll = autoScroller.AllowOutsideScroll;

                if (itemY <= upperScrollLimit && treeNodeContainer.ScrollOffset > 0)
                {
                    // A touch at or above the top edge, or left of the tree, stops scrolling
                    // unless outside scrolling is allowed. No upward scroll starts while the first
                    // row is the target.
                    if (((itemY <= 0 || itemX < 0) && allowOutsideScroll == false))
                    {
                        autoScroller.StopTimer();
                    }
                    else if (TargetNode != null && TargetNode.ItemIndex != 0)
                    {
                        autoScroller.StartTimer(false);
                    }
                }
                else if (itemY >= treeViewHeight - upperScrollLimit - DragView.Bounds.Height && Math.Round(treeNodeContainer.ScrollOffset + TreeView.Height) < treeNodeContainer.TotalExtent)
                {
                    // The same rule applies at the bottom: going past the tree's bounds stops
                    // scrolling unless outside scrolling is allowed, and the last row as target
                    // starts nothing. The rounded condition above ends the scrolling once offset
                    // plus height reaches the total extent.
                    if ((itemY > treeViewHeight || itemX > treeViewWidth) && allowOutsideScroll == false)
                    {
                        autoScroller.StopTimer();
                    }
                    else if (TargetNode != null && view != null && view.RootNode != null && TargetNode.ItemIndex != view.RootNode.Count - 1)
                    {
                        autoScroller.StartTimer(true);
                    }
                }
                else
                {
                    autoScroller.StopTimer();
                }
            }
        }

        /// <summary>
        /// Applies a drop only for a valid position and row index, dispatching on the view type:
        /// nested bound views edit the source collections, unbound views edit the node tree, and
        /// other view types are left alone. The tree acts as both source and target.
        /// </summary>
        void ProcessOnDrop(int itemIndex)
        {
            var draggedNodes = DraggedNodes;
            if (TreeView != null && ItemDropPosition != DropPosition.None && itemIndex != -1 && draggedNodes != null)
            {
                SfTreeView targetTreeView = TreeView;

                if (TreeView.View is TreeNestedCollectionView)
                {
                    ProcessDropOnBoundView(targetTreeView, draggedNodes, ItemDropPosition, itemIndex);
                }
                else if (TreeView.View is TreeUnboundCollectionView)
                {
                    ProcessDropOnUnboundView(targetTreeView, draggedNodes, ItemDropPosition, itemIndex);
                }
            }
        }

        /// <summary>
        /// Moves nodes in an unbound tree. It removes all dragged nodes first and only then
        /// computes the insert index, so positions reflect the tree without them. Example: with
        /// siblings A, B, C, D and A dropped below C, C sits at 1 after removal, below gives 2, and
        /// A lands between C and D.
        /// </summary>
        void ProcessDropOnUnboundView(SfTreeView sourceTreeView, List<TreeViewNode>? nodes, DropPosition? dropPosition, int itemIndex)
        {
            if (nodes == null || !dropPosition.HasValue || TreeView == null || TreeView.View == null || TreeView.View.RootNode == null)
            {
                return;
            }

            TreeViewNode? targetNode = SfTreeViewHelper.GetNodeAtRowIndex(TreeView, itemIndex);

            TopLevelNode? rootNode = TreeView.View.RootNode;

            // An empty root falls back to the first dragged node as the target.
            if (rootNode != null && rootNode.Count == 0 && nodes != null)
            {
                targetNode = nodes[0];
            }

            if (targetNode == null)
            {
                return;
            }

            int index = -1;

            TreeViewNode? parentNode = null;

            // Above or below inserts into the target's parent; as child inserts into the target
            // itself. A null parent means root level.
            if (dropPosition == DropPosition.DropBelow || dropPosition == DropPosition.DropAbove)
            {
                parentNode = targetNode.ParentNode;
            }
            else if (dropPosition == DropPosition.DropAsChild)
            {
                parentNode = targetNode;
            }

            ProcessDragSourceOnDrop(sourceTreeView, nodes);

            if (dropPosition == DropPosition.DropBelow || dropPosition == DropPosition.DropAbove)
            {
                if (parentNode != null && parentNode.ChildNodes != null)
                {
                    index = parentNode.ChildNodes.IndexOf(targetNode);
                }
                else if (rootNode != null && rootNode.RootNodes != null)
                {
                    index = rootNode.RootNodes.IndexOf(targetNode);
                }

                if (dropPosition == DropPosition.DropBelow)
                {
                    index++;
                }
            }
            else if (dropPosition == DropPosition.DropAsChild && targetNode.ChildNodes != null)
            {
                // Children are appended at the end.
                index = targetNode.ChildNodes.Count;
            }
            else if (dropPosition == DropPosition.None && DragView != null)
            {
                DragView.IsVisible = false;
            }

            if (nodes != null)
            {
                // Every node is inserted at the same computed index.
                foreach (TreeViewNode n in nodes)
                {
                    if (dropPosition == DropPosition.DropAsChild && TargetNode != null)
                    {
                        // The target itself, when among the dragged nodes, only gets its level
                        // reassigned.
                        if (n == TargetNode.Node)
                        {
                            int level = TargetNode.Node.Level;
                            n.Level = level;
                        }
                        else if (targetNode != null && targetNode.ChildNodes != null)
                        {
                            n.ParentNode = targetNode;
                            n.Level = targetNode != null ? targetNode.Level + 1 : 0;
                            // Propagates the new level to all descendants and marks their rows for
                            // reload.
                            ResetLevel(n);

                            if (targetNode != null)
                            {
                                targetNode.ChildNodes.Insert(index, n);
                            }
                        }
                    }
                    else
                    {
                        n.ParentNode = parentNode;
                        n.Level = parentNode != null ? parentNode.Level + 1 : 0;
                        ResetLevel(n);

                        if (parentNode != null && parentNode.ChildNodes != null)
                        {
                            parentNode.ChildNodes.Insert(index, n);
                        }
                        else if (rootNode != null)
                        {
                            rootNode.Insert(index, n);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves nodes of a nested bound view by editing the data collections. It finds the list
        /// that will receive the items and gives up before removing anything if that list is
        /// read-only or fixed-size. It then removes the dragged nodes, computes the index, and
        /// inserts each node whose content type fits the list.
        /// </summary>
        void ProcessDropOnBoundView(SfTreeView sourceTreeView, List<TreeViewNode>? nodes, DropPosition? dropPosition, int itemIndex)
        {
            if (nodes == null || TreeView == null)
            {
                return;
            }

            TreeViewNode? targetNode = SfTreeViewHelper.GetNodeAtRowIndex(TreeView, itemIndex);

            TreeCollectionView? rootView = TreeView.View;

            HierarchyPropertyDescriptors? hierarchyPropertyDescriptors = TreeView.HierarchyPropertyDescriptors;

            if (rootView != null && rootView.RootNode != null && rootView.RootNode.Count == 0 && nodes != null)
            {
                targetNode = nodes[0];
            }

            if (targetNode == null)
            {
                return;
            }

            // The data item whose position in the source list gives the index when no sorting
            // applies.
            object? dataObject = targetNode.Content;

            int index = -1;

            TreeViewNode? parentNode = null;

            if (dropPosition == DropPosition.DropBelow || dropPosition == DropPosition.DropAbove)
            {
                parentNode = targetNode.ParentNode;
            }
            else if (dropPosition == DropPosition.DropAsChild)
            {
                parentNode = targetNode;
            }

            bool hasHierarchyItemPropertyDescriptors = (hierarchyPropertyDescriptors != null && hierarchyPropertyDescriptors.Count > 0) ? true : false;
            IList? targetList = null;
            if (dropPosition == DropPosition.DropAsChild)
            {
                targetList = SfTreeViewHelper.GetSourceListCollection(GetCollection(targetNode, hasHierarchyItemPropertyDescriptors, rootView));
            }
            else if (targetNode.ParentNode != null)
            {
                targetList = SfTreeViewHelper.GetSourceListCollection(GetCollection(targetNode.ParentNode, hasHierarchyItemPropertyDescriptors, rootView));
            }
            else if (rootView is TreeQueryableCollectionView dropRootView)
            {
                targetList = SfTreeViewHelper.GetSourceListCollection(dropRootView.Source);
            }

            // A target list that cannot take inserts keeps the dragged items where they are.
            if (targetList != null && (targetList.IsReadOnly || targetList.IsFixedSize))
            {
                return;
            }

            ProcessDragSourceOnDrop(sourceTreeView, nodes);

            IList? sourceCollection = null;

            try
            {
                if (dropPosition == DropPosition.DropBelow || dropPosition == DropPosition.DropAbove)
                {
                    // The parent's list, or the root source for a top-level target, found above.
                    sourceCollection = targetList;

                    if (sourceCollection != null)
                    {
                        // Without sorting, the index comes from the data list. With sorting, it
                        // comes from the target's position among its parent's child nodes or among
                        // the root nodes.
                        if (TreeView.SortDescriptors.Count == 0)
                        {
                            index = sourceCollection.IndexOf(dataObject);
                        }
                        else
                        {
                            if (parentNode != null && parentNode.ChildNodes != null)
                            {
                                index = parentNode.ChildNodes.IndexOf(targetNode);
                            }
                            else if (TreeView.View != null && TreeView.View.RootNode != null && TreeView.View.RootNode.RootNodes != null)
                            {
                                index = TreeView.View.RootNode.RootNodes.IndexOf(targetNode);
                            }
                        }
                    }

                    if (dropPosition == DropPosition.DropBelow)
                    {
                        index++;
                    }
                }
                else if (dropPosition == DropPosition.DropAsChild)
                {
                    var content = targetNode.Content;

                    sourceCollection = targetList;

                    // A target with no child list yet gets one. For content that is not dynamic, a
                    // new instance of the child property's type is created and assigned through
                    // the descriptor's or the tree's ChildPropertyName. Dynamic content ends the
                    // drop here.
                    if (sourceCollection == null && content != null)
                    {
                        if (!DynamicHelper.CheckIsDynamicObject(content.GetType()))
                        {
                            PropertyInfo? childPropertyInfo = null;

                            if (hasHierarchyItemPropertyDescriptors)
                            {
                                HierarchyPropertyDescriptor? descriptor = SfTreeViewHelper.GetHierarchyPropertyDescriptor(TreeView, targetNode);
                                if (descriptor != null)
                                {
                                    childPropertyInfo = content.GetType().GetProperty(descriptor.ChildPropertyName);
                                }
                            }
                            else
                            {
                                childPropertyInfo = content.GetType().GetProperty(TreeView.ChildPropertyName);
                            }

                            if (childPropertyInfo != null)
                            {
                                IList? listInstance = FunctionalExtensions.CreateNew(childPropertyInfo.PropertyType) as IList;

                                if (listInstance != null)
                                {
                                    if (hasHierarchyItemPropertyDescriptors)
                                    {
                                        HierarchyPropertyDescriptor? descriptor = SfTreeViewHelper.GetHierarchyPropertyDescriptor(TreeView, targetNode);
                                        if (descriptor != null)
                                        {
                                            TreeViewCollectionHelper.SetValue(targetNode.Content, descriptor.ChildPropertyName, listInstance);
                                        }
                                    }
                                    else
                                    {
                                        TreeViewCollectionHelper.SetValue(targetNode.Content, TreeView.ChildPropertyName, listInstance);
                                    }

                                    sourceCollection = listInstance;
                                }
                            }
                        }
                        else
                        {
                            return;
                        }
                    }

                    if (sourceCollection != null)
                    {
                        if (TreeView.SortDescriptors.Count == 0)
                        {
                            // The new item becomes the last child.
                            index = sourceCollection.Count;
                        }
                        else if (targetNode.ChildNodes != null)
                        {
                            index = targetNode.ChildNodes.Count;
                        }
                    }
                }

                if (nodes != null)
                {
                    foreach (TreeViewNode n in nodes)
                    {
                        // Nodes whose content type does not fit the list's element type are
                        // skipped.
                        if (IsAssignable(sourceCollection, n))
                        {
                            if (sourceCollection != null)
                            {
                                // As called from ProcessOnDrop, the source tree is always this
                                // tree, so this branch runs whenever a target exists.
                                if (sourceTreeView == TreeView && TargetNode != null)
                                {
                                    // In multiple selection the target node can be among the
                                    // dragged nodes; it then only keeps its level.
                                    if (TreeView.SelectionMode == TreeViewSelectionMode.Multiple && n == TargetNode.Node)
                                    {
                                        int level = TargetNode.Node.Level;
                                        n.Level = level;
                                    }
                                    else
                                    {
                                        n.ParentNode = parentNode;
                                        n.Level = parentNode != null ? parentNode.Level + 1 : 0;
                                        ResetLevel(n);

                                        if (rootView != null)
                                        {
                                            if (TreeView.SortDescriptors.Count == 0)
                                            {
                                                // The affected node collection is suspended while
                                                // the content goes into the source list and resumed
                                                // afterwards. The node is then inserted into the
                                                // root node at the same index. With sorting, only
                                                // the node is inserted.
                                                if (n.ParentNode == null && rootView.Nodes != null)
                                                {
                                                    rootView.Nodes.Suspend();
                                                }
                                                else if (n.ParentNode != null && n.ParentNode.ChildNodes != null)
                                                {
                                                    n.ParentNode.ChildNodes.Suspend();
                                                }

                                                sourceCollection.Insert(index, n.Content);

                                                if (n.ParentNode == null && rootView.Nodes != null)
                                                {
                                                    rootView.Nodes.Resume();
                                                }
                                                else if (n.ParentNode != null && n.ParentNode.ChildNodes != null)
                                                {
                                                    n.ParentNode.ChildNodes.Resume();
                                                }
                                            }

                                            if (rootView.RootNode != null)
                                            {
                                                rootView.RootNode.Insert(index, n);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    sourceCollection.Insert(index, n.Content);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes every dragged node from its tree before reinsertion: through the helper for
        /// nested bound views, and directly from the root node for unbound views.
        /// </summary>
        void ProcessDragSourceOnDrop(SfTreeView sourceTreeView, List<TreeViewNode>? selectedNodes)
        {
            if (sourceTreeView != null && selectedNodes != null)
            {
                TreeCollectionView? rootView = sourceTreeView.View;
                if (rootView is TreeNestedCollectionView)
                {
                    foreach (TreeViewNode node in selectedNodes)
                    {
                        SfTreeViewHelper.RemoveNodeOnBoundView(sourceTreeView, node);
                    }
                }
                else if (rootView is TreeUnboundCollectionView && rootView.RootNode != null)
                {
                    foreach (TreeViewNode node in selectedNodes)
                    {
                        rootView.RootNode.Remove(node);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the child source collection of a node in a nested view, using the node's
        /// hierarchy descriptor when descriptors exist and the tree's ChildPropertyName otherwise.
        /// Returns null for other views or a missing descriptor.
        /// </summary>
        IEnumerable? GetCollection(TreeViewNode targetNode, bool hasHierarchyItemPropertyDescriptors, TreeCollectionView? rootView)
        {
            IEnumerable? source = null;

            if (hasHierarchyItemPropertyDescriptors == true)
            {
                HierarchyPropertyDescriptor? descriptor = SfTreeViewHelper.GetHierarchyPropertyDescriptor(TreeView, targetNode);
                if (descriptor != null && rootView is TreeNestedCollectionView nodeView)
                {
                    source = nodeView.GetChildSource(targetNode.Content, descriptor.ChildPropertyName, targetNode, false);
                }
            }
            else
            {
                if (rootView is TreeNestedCollectionView boundView && TreeView != null)
                {
                    source = boundView.GetChildSource(targetNode.Content, TreeView.ChildPropertyName, targetNode, false);
                }
            }

            return source;
        }

        /// <summary>
        /// Marks the node for reload and recursively sets each descendant's level to its parent's
        /// plus one. Example: a node moved to level 2 gives its children level 3 and its
        /// grandchildren level 4.
        /// </summary>
        void ResetLevel(TreeViewNode parent)
        {
            ReloadNodeView(parent);

            var childs = parent.ChildNodes;
            if (childs.Any())
            {
                foreach (TreeViewNode child in childs)
                {
                    child.Level = parent.Level + 1;
                    ResetLevel(child);
                }
            }
        }

        /// <summary>
        /// Compares the list's generic IList element type with the content's runtime type. Example:
        /// a List&lt;Animal&gt; accepts Dog content when Dog derives from Animal. Lists without an
        /// IList&lt;T&gt; interface, and null content, return false.
        /// </summary>
        bool IsAssignable(IList? sourceCollection, TreeViewNode? node)
        {
            if (sourceCollection != null && node != null && node.Content != null)
            {
                var type = node.Content.GetType();
                var sourceInterfaceTypes = sourceCollection.GetType();
                Type? listInterface = sourceInterfaceTypes.GetInterface("IList`1");
                if (listInterface != null)
                {
                    Type[] generics = listInterface.GetGenericArguments();
                    return generics[0].IsAssignableFrom(type);
                }
            }

            return false;
        }

        /// <summary>
        /// Sets NeedToReloadNodeView on the node's row info; nodes without row info are left alone.
        /// </summary>
        void ReloadNodeView(TreeViewNode node)
        {
            if (TreeView != null)
            {
                LayoutBase? layoutManager = TreeView.LayoutManager;
                if (layoutManager != null)
                {
                    TreeViewItemInfoBase? nodeInfo = layoutManager.GetItemInfo(node);

                    if (nodeInfo != null)
                    {
                        nodeInfo.NeedToReloadNodeView = true;
                    }
                }
            }
        }

        /// <summary>
        /// Captures the tree's auto-scroller and node container for the current drag; ClearValues
        /// drops them at the end.
        /// </summary>
        void SetValues()
        {
            if (TreeView != null)
            {
                autoScroller = TreeView.AutoScroller;

                treeNodeContainer = TreeView.TreeNodeContainer;
            }
        }

        void ClearValues()
        {
            autoScroller = null;
            treeNodeContainer = null;
        }
    }
}
