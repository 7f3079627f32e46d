using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Core.Internals;
using PointerEventArgs = Syncfusion.Maui.Core.Internals.PointerEventArgs;
using TapEventArgs = Syncfusion.Maui.Core.Internals.TapEventArgs;
using Syncfusion.TreeView.Engine;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents a view representing an item in the <see cref="SfTreeView"/>. This is the row
    /// element for platforms other than iOS: the platform hands it taps, long presses and pointer
    /// moves through its public methods.
    /// </summary>
    public class TreeViewItem : SfContentView
    {
        internal bool IsInDragging;

        internal Point RawPoints = new Point();

        private double downX;

        private double downY;

        /// <summary>
        /// Gets or sets the information about the item.
        /// </summary>
        public TreeViewItemInfoBase TreeViewItemInfo { get; internal set; }

        /// <summary>
        /// Handles a tap: on the expander it expands or collapses the node, elsewhere it selects.
        /// </summary>
        public void OnTap(TapEventArgs e)
        {
            var info = this.TreeViewItemInfo;
            if (info == null || info.ItemType == TreeViewItemType.EmptyView || info.TreeNodeView?.ExpanderView?.Content is ProgressIndicator)
            {
                return;
            }

            if (this.IsTouchInView(e.TapPoint, info.TreeNodeView?.ExpanderView))
            {
                info.TreeNodeView!.ExpanderView.OnTap();
                return;
            }

            if (info.TreeView.FullRowSelect)
            {
                info.TreeView.SelectionController?.HandleTouchInteraction(TreeViewTouchGesture.Tap, info, e.TapPoint, false);
            }
            else if (this.IsTouchInView(e.TapPoint, info.TreeNodeView?.ContentView))
            {
                info.TreeNodeView!.ProcessTreeViewTouchEvents(false, TreeViewTouchGesture.Tap, e);
            }
        }

        /// <summary>
        /// Handles a long press: it starts dragging the item where dragging is allowed, and
        /// raises the long-press gesture.
        /// </summary>
        public void OnLongPress(LongPressEventArgs e)
        {
            var info = this.TreeViewItemInfo;
            var treeView = info?.TreeView;
            if (info == null || treeView == null || info.ItemType == TreeViewItemType.EmptyView)
            {
                return;
            }

            if (treeView.AllowDragging && treeView.DragAndDropController != null && treeView.LoadOnDemandCommand == null)
            {
                treeView.DragAndDropController.HandleTouchInteraction(info, GestureStatus.Started, new Point(this.downX, this.downY), this.RawPoints);
            }

            if (treeView.FullRowSelect || this.IsTouchInView(e.TouchPoint, info.TreeNodeView?.ContentView))
            {
                treeView.SelectionController?.HandleTouchInteraction(TreeViewTouchGesture.LongPress, info, e.TouchPoint, false);
            }
        }

        /// <summary>
        /// Handles a pointer press, move or release over the item; moves and the release carry
        /// on a drag that started on it.
        /// </summary>
        public void OnTouch(PointerEventArgs e)
        {
            var info = this.TreeViewItemInfo;
            var treeView = info?.TreeView;
            if (info == null || treeView == null || info.ItemType == TreeViewItemType.EmptyView)
            {
                return;
            }

            if (e.Action == PointerActions.Pressed)
            {
                this.downX = e.TouchPoint.X;
                this.downY = e.TouchPoint.Y;
            }

            this.RawPoints = new Point(this.Bounds.X + e.TouchPoint.X, this.Bounds.Y + e.TouchPoint.Y - treeView.TreeNodeContainer.ScrollOffset);
            var controller = treeView.DragAndDropController;
            if (treeView.AllowDragging && treeView.LoadOnDemandCommand == null && controller != null)
            {
                if (e.Action == PointerActions.Moved)
                {
                    controller.HandleTouchInteraction(info, GestureStatus.Running, e.TouchPoint, this.RawPoints);
                }
                else if (e.Action == PointerActions.Released || e.Action == PointerActions.Cancelled)
                {
                    controller.HandleTouchInteraction(info, GestureStatus.Completed, Point.Zero, Point.Zero);
                }
            }

            if (e.Action == PointerActions.Entered || e.Action == PointerActions.Exited)
            {
                info.IsMouseHover = e.Action == PointerActions.Entered;
            }
        }

        internal virtual void AddChild(View element)
        {
            if (element != null)
            {
                this.Content = element;
            }
        }

        internal void Remove(View element)
        {
            if (this.Content == element)
            {
                this.Content = null;
            }
        }

        internal void SetItemVisibility(bool value)
        {
            if (this.IsVisible != value)
            {
                this.IsVisible = value;
            }
        }

        internal bool CheckItemVisibility()
        {
            return this.IsVisible;
        }

        internal void UpdatePropertyChanged(string propertyName)
        {
            this.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Clips the item to its row.
        /// </summary>
        internal void ApplyClip(double width, double height, SfTreeView treeView)
        {
            this.Clip = new RectangleGeometry(new Rect(0, 0, width, height));
        }

        protected override Size MeasureContent(double widthConstraint, double heightConstraint)
        {
            var size = new Size(widthConstraint, heightConstraint);
            size.Width = this.OnLayoutView(size, true).Width;
            return size;
        }

        protected override Size ArrangeContent(Rect bounds)
        {
            var size = new Size(bounds.Width, bounds.Height);
            this.OnLayoutView(size, false);
            return size;
        }

        /// <summary>
        /// Gets the indentation of a node whose parent is filtered out: one level below its
        /// nearest shown ancestor, or none when every ancestor is hidden.
        /// </summary>
        private double CalculateFilteredChildIndentation(TreeViewNode node)
        {
            var ancestor = node.ParentNode;
            while (ancestor != null && ancestor.IsFilteredOut)
            {
                ancestor = ancestor.ParentNode;
            }

            return (ancestor != null ? ancestor.Level + 1 : 0) * this.TreeViewItemInfo.TreeView.Indentation;
        }

        /// <summary>
        /// Measures or arranges the content after the node's indentation.
        /// </summary>
        private Size OnLayoutView(Size size, bool measured)
        {
            if (size.Height == 0 || size.Width == 0 || this.Content == null)
            {
                return Size.Zero;
            }

            double xposition = 0;
            var node = this.TreeViewItemInfo?.Node;
            if (node != null)
            {
                xposition = node.ParentNode != null && node.ParentNode.IsFilteredOut
                    ? this.CalculateFilteredChildIndentation(node)
                    : node.Level * this.TreeViewItemInfo!.TreeView.Indentation;
            }

            if (measured)
            {
                size = this.Content.Measure(Math.Max(0, size.Width - xposition), size.Height);
                size.Width += xposition;
                return size;
            }

            this.Content.Arrange(new Rect(xposition, 0, Math.Max(0, size.Width - xposition), size.Height));
            return size;
        }

        /// <summary>
        /// Gets whether a point of the item falls on the given part of its node view.
        /// </summary>
        private bool IsTouchInView(Point point, View? view)
        {
            var nodeView = this.TreeViewItemInfo?.TreeNodeView;
            if (view == null || nodeView == null || !view.IsVisible)
            {
                return false;
            }

            double x = nodeView.Frame.X + view.Frame.X;
            return point.X >= x && point.X <= x + view.Frame.Width;
        }
    }
}
