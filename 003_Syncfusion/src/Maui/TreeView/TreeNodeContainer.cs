using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.GridCommon.ScrollAxis;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// The scroll content of the tree view: as tall as all rows together, it realizes and places
    /// the rows that the view port shows.
    /// </summary>
    internal class TreeNodeContainer : SfView
    {
        private double measuredExtent = -1;

        public TreeNodeContainer()
        {
            this.RowHeights = new LineSizeList(48);
            this.ScrollRows = new LineScrollAxis(this.RowHeights);
        }

        /// <summary>
        /// Gets the height of every row.
        /// </summary>
        internal LineSizeList RowHeights { get; }

        /// <summary>
        /// Gets the rows' axis: which rows the view port shows and where.
        /// </summary>
        internal LineScrollAxis ScrollRows { get; }

        /// <summary>
        /// Gets the vertical scroll state; its value is the scroll offset.
        /// </summary>
        internal LineScrollAxis ScrollBar => this.ScrollRows;

        internal TreeViewScrollView ScrollOwner { get; set; }

        internal LayoutBase TreeViewLayoutManager { get; set; }

        internal bool InLayout { get; private set; }

        /// <summary>
        /// Gets or sets whether the rows are realized for the current state.
        /// </summary>
        internal bool IsEnsured { get; set; }

        internal double HorizontalExtent { get; set; }

        internal int RowCount
        {
            get => this.RowHeights.LineCount;
            set => this.RowHeights.LineCount = value;
        }

        internal double TotalExtent => this.RowHeights.TotalExtent;

        internal double ScrollOffset => this.ScrollOwner?.ScrollY ?? 0;

        /// <summary>
        /// Gets the distance from the top of the first row to the top of the given row.
        /// </summary>
        internal double GetCumulativeDistance(int rowIndex)
        {
            return this.RowHeights.GetCumulatedOrigin(rowIndex);
        }

        internal void SetDefaultLineSize(double size)
        {
            this.RowHeights.DefaultLineSize = size;
            this.RowHeights.ResetSizes();
        }

        internal void ResetRowHeights()
        {
            this.RowHeights.ResetSizes();
        }

        /// <summary>
        /// Takes the size of the view port.
        /// </summary>
        internal void UpdateAxis(Size viewSize)
        {
            this.ScrollRows.RenderSize = viewSize.Height;
            this.ScrollRows.Value = this.ScrollOffset;
        }

        /// <summary>
        /// Asks for a new measure when the rows' total height changed, so the scroll range follows.
        /// </summary>
        internal void UpdateScrollBar()
        {
            this.ScrollRows.Value = this.ScrollOffset;
            if (this.measuredExtent != this.TotalExtent)
            {
                this.measuredExtent = this.TotalExtent;
                this.InvalidateMeasure();
            }
        }

        internal void WireEvents()
        {
            if (this.ScrollOwner != null)
            {
                this.ScrollOwner.Scrolled += this.ScrollOwner_Scrolled;
            }
        }

        internal void AddChild(View view)
        {
            if (!this.Children.Contains(view))
            {
                this.Children.Add(view);
            }
        }

        /// <summary>
        /// Realizes and places the rows again now, and asks for a new layout pass.
        /// </summary>
        /// <param name="isForce">Whether the rows are realized again even when they are up to date.</param>
        internal void InvalidateForceLayout(bool isForce = true)
        {
            if (isForce)
            {
                this.IsEnsured = false;
            }

            if (this.Width > 0 && this.Height > 0 && !this.InLayout)
            {
                this.EnsureRows();
                this.TreeViewLayoutManager?.ArrangeItems(this.Bounds.Size);
            }

            this.InvalidateMeasure();
        }

        protected override Size MeasureContent(double widthConstraint, double heightConstraint)
        {
            this.EnsureRows();
            return new Size(double.IsInfinity(widthConstraint) ? this.HorizontalExtent : widthConstraint, this.TotalExtent);
        }

        protected override Size ArrangeContent(Rect bounds)
        {
            if (!this.IsEnsured)
            {
                this.EnsureRows();
            }

            this.TreeViewLayoutManager?.ArrangeItems(bounds.Size);
            return bounds.Size;
        }

        /// <summary>
        /// Brings the row count up to date and realizes the rows in the view port.
        /// </summary>
        private void EnsureRows()
        {
            var layout = this.TreeViewLayoutManager;
            if (layout?.TreeView?.View?.RootNode == null || this.InLayout)
            {
                return;
            }

            this.InLayout = true;
            try
            {
                this.ScrollRows.RenderSize = this.ScrollOwner != null && this.ScrollOwner.Height > 0 ? this.ScrollOwner.Height : layout.TreeView.AvailableHeight;
                this.ScrollRows.Value = this.ScrollOffset;
                layout.UpdateRowCount();
                layout.EnsureItems(this.ScrollRows.GetVisibleLines());
                layout.MeasureChildren();
                layout.ValidateAndScroll();
                this.IsEnsured = true;
            }
            finally
            {
                this.InLayout = false;
            }
        }

        private void ScrollOwner_Scrolled(object? sender, ScrolledEventArgs e)
        {
            this.InvalidateForceLayout();
        }
    }
}
