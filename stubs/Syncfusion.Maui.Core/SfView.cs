// Stand-in for the Syncfusion.Maui.Core package, which no registry here serves.
using System.Collections.ObjectModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.Core
{
    /// <summary>
    /// Where a view draws itself relative to its children.
    /// </summary>
    public enum DrawingOrder
    {
        AboveContent,
    }

    /// <summary>
    /// A view that holds child views and measures and arranges them.
    /// </summary>
    public class SfView : View
    {
        public SfView()
        {
            var children = new ObservableCollection<IView>();
            children.CollectionChanged += (s, e) =>
            {
                if (e.OldItems != null)
                {
                    foreach (var item in e.OldItems)
                    {
                        if (item is Element element)
                        {
                            this.RemoveLogicalChild(element);
                        }
                    }
                }

                if (e.NewItems != null)
                {
                    foreach (var item in e.NewItems)
                    {
                        if (item is Element element)
                        {
                            this.AddLogicalChild(element);
                        }
                    }
                }

                this.InvalidateMeasure();
            };

            this.Children = children;
        }

        public IList<IView> Children { get; }

        public DrawingOrder DrawingOrder { get; set; }

        public bool IsLayoutControl { get; set; }

        /// <summary>
        /// Asks for the view to be drawn again.
        /// </summary>
        public void InvalidateDrawable()
        {
            this.Handler?.Invoke(nameof(IGraphicsView.Invalidate));
        }

        protected virtual void OnDraw(ICanvas canvas, RectF dirtyRect)
        {
        }

        /// <summary>
        /// Measures the children with the constraints and takes the largest of them where a side is unconstrained.
        /// </summary>
        protected virtual Size MeasureContent(double widthConstraint, double heightConstraint)
        {
            double width = 0;
            double height = 0;
            foreach (var child in this.Children)
            {
                var size = child.Measure(widthConstraint, heightConstraint);
                width = Math.Max(width, size.Width);
                height = Math.Max(height, size.Height);
            }

            return new Size(double.IsInfinity(widthConstraint) ? width : widthConstraint, double.IsInfinity(heightConstraint) ? height : heightConstraint);
        }

        /// <summary>
        /// Arranges every child over the whole bounds.
        /// </summary>
        protected virtual Size ArrangeContent(Rect bounds)
        {
            foreach (var child in this.Children)
            {
                child.Arrange(new Rect(0, 0, bounds.Width, bounds.Height));
            }

            return bounds.Size;
        }

        protected override Size MeasureOverride(double widthConstraint, double heightConstraint)
        {
            var width = this.WidthRequest >= 0 ? this.WidthRequest : widthConstraint;
            var height = this.HeightRequest >= 0 ? this.HeightRequest : heightConstraint;
            var size = this.MeasureContent(width, height);
            return new Size(this.WidthRequest >= 0 ? this.WidthRequest : size.Width, this.HeightRequest >= 0 ? this.HeightRequest : size.Height);
        }

        protected override Size ArrangeOverride(Rect bounds)
        {
            var size = base.ArrangeOverride(bounds);
            this.ArrangeContent(new Rect(0, 0, size.Width, size.Height));
            return size;
        }
    }

    /// <summary>
    /// A view with a single content view.
    /// </summary>
    public class SfContentView : SfView
    {
        private View? content;

        public View? Content
        {
            get => this.content;
            set
            {
                if (this.content == value)
                {
                    return;
                }

                if (this.content != null)
                {
                    this.Children.Remove(this.content);
                }

                this.content = value;
                if (value != null)
                {
                    this.Children.Add(value);
                }
            }
        }
    }

    /// <summary>
    /// A grid.
    /// </summary>
    public class SfGrid : Grid
    {
    }

    /// <summary>
    /// A content view that can show a glass look; here it shows its content plainly.
    /// </summary>
    public class GlassContentView : ContentView
    {
        public bool IsLiquidGlassEffectEnabled { get; set; }
    }
}
