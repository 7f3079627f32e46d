/*
 * Lays out one tree row as two children, an expander view and a content view, placed by the tree
 * view's ExpanderWidth and ExpanderPosition. It forwards taps to the tree view's selection
 * controller and recolours the default label when selection changes. In Dynamic node size mode it
 * listens for measure invalidation on its content, and through the hook methods on nested
 * descendants as they are added or removed. This lets the layout manager resize the row once
 * ItemGenerator has marked its item info as ensured.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core.Internals;
using Syncfusion.Maui.Core;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents tree view node view.
    /// </summary>
    internal class TreeNodeView : SfView
    {

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="TreeNodeView"/> class.
        /// </summary>
        public TreeNodeView()
        {
            this.Background = new SolidColorBrush(Colors.Transparent);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the expander view.
        /// </summary>
        /// <value>The expander view.</value>
        public virtual ExpanderView ExpanderView { get; set;}

        /// <summary>
        /// Gets or sets the content view.
        /// </summary>
        /// <value>The content view.</value>
        public virtual ContentView ContentView { get; set;}

        /// <summary>
        /// Gets or sets the TreeViewItemInfo.
        /// </summary>
        /// <value>The tree view item.</value>
        internal TreeViewItemInfoBase TreeViewItemInfo { get; set; }

        /// <summary>
        /// Gets or sets the expander view template.
        /// </summary>
        /// <value>The expander view template.</value>
        internal DataTemplate ExpanderTemplate { get; set; }

        /// <summary>
        /// Gets or sets the content view template.
        /// </summary>
        internal DataTemplate ContentViewTemplate { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Updates the text color.
        /// </summary>
        /// <param name="isSelected">If set to <c>true</c> is selected.</param>
        internal void UpdateTextColor(bool isSelected)
        {
            // SelectionForeground is read through null checks, so it is null when the view is not
            // yet linked to a tree view.
            var selectedColor = this.TreeViewItemInfo?.TreeView?.SelectionForeground;

            if (this.ContentView?.Content is SfTreeViewItemLabel labelView)
            {
                labelView.TextColor = isSelected ? selectedColor! : labelView.ContentForegroundColor;
            }
        }

        /// <summary>
        /// Processes the tree view touch events. 
        /// </summary>
        /// <param name="holdGesture">HoldGesture</param>
        /// <param name="gestureType">Gesture type</param>
        /// <param name="args">Tap event args</param>
        internal void ProcessTreeViewTouchEvents(bool holdGesture, TreeViewTouchGesture gestureType, TapEventArgs args)
        {

            // Without a hold gesture, taps are not forwarded when FullRowSelect is on. Hold
            // gestures are always passed on when item info exists.
            if (this.TreeViewItemInfo == null || (!holdGesture && this.TreeViewItemInfo!.TreeView.FullRowSelect))
            {
                return;
            }
            var treeView = this.TreeViewItemInfo!.TreeView;
            var point = new Point(args.TapPoint.X, args.TapPoint.Y);
            treeView?.SelectionController?.HandleTouchInteraction(gestureType, this.TreeViewItemInfo, point, holdGesture);
        }

        internal void WireMeasureInvalidateEvent()
        {
            // Only the content's root view is subscribed here, not its descendants. Each call
            // should be paired with UnWireMeasureInvalidateEvent on the same content before that
            // content is replaced.
            if (this.TreeViewItemInfo!.TreeView.NodeSizeMode == TreeViewNodeSizeMode.Dynamic)
            {
                var contentView = this.ContentView.Content;

                if (contentView == null)
                {
                    return;
                }
                contentView.MeasureInvalidated += TreeNodeView_MeasureInvalidated;
            }
        }

        internal void UnWireMeasureInvalidateEvent()
        {
            if (this.TreeViewItemInfo!.TreeView.NodeSizeMode == TreeViewNodeSizeMode.Dynamic)
            {
                var contentView = this.ContentView.Content;

                if (contentView == null)
                {
                    return;
                }
                contentView.MeasureInvalidated -= TreeNodeView_MeasureInvalidated;
            }
        }
        
        /// <summary>
        /// Subscribes every reachable view to measure invalidation. ChildAdded and ChildRemoved
        /// keep the hooks in step as the visual tree changes. Only the first matching container
        /// kind (Layout, then SfView, then IContentView) is descended into.
        /// </summary>
        internal void HookDescendantMeasureInvalidated(object? currentView)
        {
            if (currentView != null)
            {
                if (currentView is View currentControl)
                {
                    currentControl.MeasureInvalidated += TreeNodeView_MeasureInvalidated;

                    currentControl.ChildAdded += DescendentChild_Added;

                    currentControl.ChildRemoved += DescendentChild_ChildRemoved;
                }

                if (currentView is Layout layout && layout.Children != null)
                {
                    foreach (var childView in layout.Children)
                    {
                        HookDescendantMeasureInvalidated(childView);
                    }
                }
                else if (currentView is SfView sfView && sfView.Children != null)
                {
                    foreach (var childView in sfView.Children)
                    {
                        HookDescendantMeasureInvalidated(childView);
                    }
                }
                else if (currentView is IContentView contentView && contentView.Content != null)
                {
                    HookDescendantMeasureInvalidated(contentView.Content);
                }
            }
        }

        /// <summary>
        /// Mirrors HookDescendantMeasureInvalidated, removing the same three handlers through the
        /// same descent order.
        /// </summary>
        internal void UnHookDescendantMeasureInvalidated(object currentView)
        {
            if (currentView is View currentControl)
            {
                currentControl.MeasureInvalidated -= TreeNodeView_MeasureInvalidated;

                currentControl.ChildAdded -= DescendentChild_Added;

                currentControl.ChildRemoved -= DescendentChild_ChildRemoved;
            }

            if (currentView is Layout layout && layout.Children != null)
            {
                foreach (var childView in layout.Children)
                {
                    UnHookDescendantMeasureInvalidated(childView);
                }
            }
            else if (currentView is SfView sfView && sfView.Children != null)
            {
                foreach (var childView in sfView.Children)
                {
                    UnHookDescendantMeasureInvalidated(childView);
                }
            }
            else if (currentView is IContentView contentView && contentView.Content != null)
            {
                UnHookDescendantMeasureInvalidated(contentView.Content);
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Measures the size of the visual.
        /// </summary>
        /// <param name="widthConstraint">Width constraint.</param>
        /// <param name="heightConstraint">Height constraint.</param>
        /// <returns>The content.</returns>
        protected override Size MeasureContent(double widthConstraint, double heightConstraint)
        {
            // A zero width or height constraint falls back to the base measure and skips the
            // children.
            if (heightConstraint == 0 || widthConstraint == 0)
            {
                return base.MeasureContent(widthConstraint, heightConstraint);
            }

            var expanderWidth = (int)this.TreeViewItemInfo.TreeView.ExpanderWidth;

            for (int i = 0; i < this.Children.Count; i++)
            {
                var view = this.Children[i];

                if (view == this.ExpanderView)
                {
                    view.Measure(expanderWidth, heightConstraint);
                }
                else if (view == this.ContentView)
                {
                    // The constraint is replaced by the content's desired width. Example:
                    // constraint 300 and expander 40 measure the content at 260; if it wants 180,
                    // the row reports 220. The reported height is always the height constraint.
                    widthConstraint = view.Measure(widthConstraint - expanderWidth, heightConstraint).Width;
                }
            }
            return new Size(expanderWidth + widthConstraint, heightConstraint);
        }

        /// <summary>
        /// Arranges the content.
        /// </summary>
        /// <returns>The content.</returns>
        protected override Size ArrangeContent(Rect bounds)
        {
            var treeView = this?.TreeViewItemInfo?.TreeView;
            var width = bounds.Width;
            var height = bounds.Height;
            var expanderWidth = (int)treeView!.ExpanderWidth;
            // Example: bounds width 300 and expander 40 leave 260 for the content. Start puts the
            // expander at x 0 and the content at x 40; End puts the content at x 0 and the
            // expander at x 260. Only ExpanderPosition is used here, with no right-to-left
            // mirroring.
            var contentWidth = Math.Abs(width - expanderWidth);
            var expanderpos = treeView.ExpanderPosition;

            for (int i = 0; i < this.Children.Count; i++)
            {
                var view = this.Children[i];

                if (expanderpos == TreeViewExpanderPosition.Start)
                {
                    if (view == this.ExpanderView)
                    {
                        view.Arrange(new Rect(0, 0, expanderWidth, height));
                    }
                    else if (view == this.ContentView)
                    {
                        view.Arrange(new Rect(expanderWidth, 0, contentWidth, height));
                    }

                }
                else
                {
                    if (view == this.ExpanderView)
                    {
                        view.Arrange(new Rect(contentWidth, 0, expanderWidth, height));
                    }
                    else if (view == this.ContentView)
                    {
                        view.Arrange(new Rect(0, 0, contentWidth, height));
                    }
                }
            }

            return new Size(bounds.Width, bounds.Height);
        }

        #endregion

        #region Handler

        private void TreeNodeView_MeasureInvalidated(object? sender, EventArgs e)
        {
            // Ignored until ItemGenerator.UpdateNodeItem has marked the item ensured. This keeps
            // partially built rows from triggering resizes.
            if (this.TreeViewItemInfo != null && this.TreeViewItemInfo.IsEnsured)
            {
                var treeView = this.TreeViewItemInfo.TreeView;

                // A resize also needs a layout manager, a loaded view and a content view. It then
                // proceeds when the tree view can query node sizes or uses Dynamic size mode.
                if (treeView?.LayoutManager == null || !treeView.IsViewLoaded || this.ContentView == null || (! treeView.CanQueryNodeSize() && !(treeView.NodeSizeMode == TreeViewNodeSizeMode.Dynamic)))
                {
                    return;
                }

                var contentView = this.ContentView.Content;

                if (contentView != null)
                {
                    treeView.LayoutManager.UpdateTreeViewItemSize(this.TreeViewItemInfo);
                }
            }
        }

        private void DescendentChild_ChildRemoved(object? sender, ElementEventArgs e)
        {
            // Removed descendants are unhooked only in Dynamic mode, the same condition under
            // which they were hooked.
            if (e.Element != null && this.TreeViewItemInfo != null && this.TreeViewItemInfo.TreeView != null && this.TreeViewItemInfo.TreeView.NodeSizeMode == TreeViewNodeSizeMode.Dynamic)
            {
                UnHookDescendantMeasureInvalidated(e.Element);
            }
        }

        private void DescendentChild_Added(object? sender, ElementEventArgs e)
        {
            // Newly added descendants, and their own children, are hooked so that their size
            // changes also resize the row.
            if (e.Element != null && this.TreeViewItemInfo != null && this.TreeViewItemInfo.TreeView != null && this.TreeViewItemInfo.TreeView.NodeSizeMode == TreeViewNodeSizeMode.Dynamic)
            {
                HookDescendantMeasureInvalidated(e.Element);
            }
        }

        #endregion     
    }
}
