using Microsoft.Maui.Dispatching;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Scrolls the tree view while an item is dragged near its top or bottom edge.
    /// </summary>
    public class AutoScroller
    {
        private readonly SfTreeView treeView;

        private IDispatcherTimer? timer;

        private bool scrollDown;

        public AutoScroller(SfTreeView treeView)
        {
            this.treeView = treeView;
        }

        /// <summary>
        /// Gets or sets the distance from an edge within which dragging scrolls.
        /// </summary>
        public double ScrollMargin { get; set; } = 20;

        /// <summary>
        /// Gets or sets whether scrolling goes on while the pointer is outside the tree view.
        /// </summary>
        public bool AllowOutsideScroll { get; set; }

        internal bool IsInAutoScrolling { get; private set; }

        internal void StartTimer(bool scrollDown)
        {
            this.scrollDown = scrollDown;
            if (this.IsInAutoScrolling)
            {
                return;
            }

            this.timer ??= this.treeView.Dispatcher.CreateTimer();
            this.timer.Interval = TimeSpan.FromMilliseconds(50);
            this.timer.Tick += this.Timer_Tick;
            this.timer.Start();
            this.IsInAutoScrolling = true;
        }

        internal void StopTimer()
        {
            if (this.timer != null)
            {
                this.timer.Stop();
                this.timer.Tick -= this.Timer_Tick;
            }

            this.IsInAutoScrolling = false;
        }

        /// <summary>
        /// Scrolls by one row, and stops at either end.
        /// </summary>
        private void Timer_Tick(object? sender, EventArgs e)
        {
            var container = this.treeView.TreeNodeContainer;
            double offset = container.ScrollOffset + (this.scrollDown ? this.treeView.ItemHeight : -this.treeView.ItemHeight);
            if (offset <= 0 || offset + this.treeView.ExtendedScrollView.Height >= container.TotalExtent)
            {
                this.StopTimer();
            }

            this.treeView.UpdateScrollPosition(offset, true);
        }
    }
}
