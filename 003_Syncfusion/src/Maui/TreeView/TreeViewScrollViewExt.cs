/*
 * A scroll view that handles measuring, arranging and scroll requests itself whenever it has no
 * handler, and otherwise leaves all three to the base class. Without a handler, it measures the
 * content unbounded along the scroll direction, places the content after the base arrange, and
 * applies each requested scroll position at once.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// The scroll view that hosts the node container. Where no platform view lays it out, it
    /// measures and arranges its content itself and takes scroll requests directly.
    /// </summary>
    internal class TreeViewScrollViewExt : ScrollView
    {
        public TreeViewScrollViewExt()
        {
            this.ScrollToRequested += this.OnScrollToRequested;
        }

        /// <summary>
        /// Measures the content unbounded in the scroll direction.
        /// </summary>
        private Size MeasureUnbounded(double widthConstraint, double heightConstraint)
        {
            if (this.Content is not IView content)
            {
                return Size.Zero;
            }

            // Only the scroll axis is unbounded: vertically, a 300x500 constraint measures the
            // content at 300 by infinity.
            var size = content.Measure(
                this.Orientation == ScrollOrientation.Vertical ? widthConstraint : double.PositiveInfinity,
                this.Orientation == ScrollOrientation.Horizontal ? heightConstraint : double.PositiveInfinity);
            // A finite constraint wins over the content's size, so that vertical case reports
            // 300x500 even for a 2000-tall content.
            return new Size(double.IsInfinity(widthConstraint) ? size.Width : widthConstraint, double.IsInfinity(heightConstraint) ? size.Height : heightConstraint);
        }

        protected override Size MeasureOverride(double widthConstraint, double heightConstraint)
        {
            return this.Handler == null ? this.MeasureUnbounded(widthConstraint, heightConstraint) : base.MeasureOverride(widthConstraint, heightConstraint);
        }

        protected override Size ArrangeOverride(Rect bounds)
        {
            var size = base.ArrangeOverride(bounds);
            // With no handler nothing else lays the content out, so it is arranged at the origin
            // here.
            if (this.Handler == null)
            {
                ((ICrossPlatformLayout)this).CrossPlatformArrange(new Rect(Point.Zero, size));
            }

            return size;
        }

        private void OnScrollToRequested(object? sender, ScrollToRequestedEventArgs e)
        {
            if (this.Handler == null)
            {
                // The requested offsets are set directly, then the scroll is reported as finished.
                this.SetScrolledPosition(e.ScrollX, e.ScrollY);
                ((IScrollViewController)this).SendScrollFinished();
            }
        }
    }
}
