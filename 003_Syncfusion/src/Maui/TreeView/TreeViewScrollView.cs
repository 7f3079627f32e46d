using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Core.Internals;
using VisualElement = Microsoft.Maui.Controls.VisualElement;

namespace Syncfusion.Maui.TreeView
{
    internal class TreeViewScrollView : TreeViewScrollViewExt, ICrossPlatformLayout
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="TreeViewScrollView"/> class.
        /// </summary>
        /// <param name="isVertical">When true, scrolling is enabled in both directions.</param>
        public TreeViewScrollView(bool isVertical)
        {
            if (isVertical)
            {
                Orientation = ScrollOrientation.Both;
            }
        }

        #endregion

        #region Properties

        private TreeNodeContainer Container
        {
            get { return (TreeNodeContainer)this.Content; }
        }

        #endregion

        #region Override Methods

        /// <summary>
        /// Content is arranged unbounded from the origin, so the container lays out its full extent
        /// and positions rows using the scroll offset itself.
        /// </summary>
        Size ICrossPlatformLayout.CrossPlatformArrange(Rect bounds)
        {
            IScrollView scrollView = this;
            if (scrollView != null)
            {
                //Differences in pixels between visible lines and scroll lines.
                bounds.X = 0;
                bounds.Y = 0;
                return scrollView.ArrangeContentUnbounded(bounds);
            }

            return bounds.Size;
        }

        /// <summary>
        /// Sets the vertical scroll bar visibility.
        /// </summary>
        /// <param name="scrollBarVisibility">The vertical scroll bar visibility.</param>
        internal void SetVerticalScrollBarVisibility(ScrollBarVisibility scrollBarVisibility)
        {
            VerticalScrollBarVisibility = scrollBarVisibility;
        }

        /// <summary>
        /// Sets the horizontal scroll bar visibility.
        /// </summary>
        /// <param name="scrollBarVisibility">The horizontal scroll bar visibility.</param>
        internal void SetHorizontalScrollBarVisibility(ScrollBarVisibility scrollBarVisibility)
        {
            this.HorizontalScrollBarVisibility = scrollBarVisibility;
        }
        #endregion

        protected override void OnPropertyChanged(string propertyName = "")
        {
            base.OnPropertyChanged(propertyName);

            // Any real size change marks the container as not ensured and rebuilds its scroll axes
            // with the new viewport size. Zero or negative sizes are ignored.
            if ((propertyName == "Width" || propertyName == "Height" || propertyName == "ContentSize") && this.Width > 0 && this.Height > 0)
            {
                Container.IsEnsured = false;
                Container.UpdateAxis(new Size(Width, Height));

                // On iOS with horizontal scrolling, a content-size change also asks for a new
                // measure.
                if (propertyName == "ContentSize" && Container.TreeViewLayoutManager.TreeView.EnableHorizontalScrolling && DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    InvalidateMeasure();
                }

                // On iOS or MacCatalyst, the container is re-measured and, on a content-size change, re-arranged.
                if (DeviceInfo.Platform == DevicePlatform.iOS || DeviceInfo.Platform == DevicePlatform.MacCatalyst)
                {
                    Container.Measure(Width, Height);

                    if (propertyName == "ContentSize")
                    {
                        var width = Orientation == ScrollOrientation.Horizontal ? Container.TotalExtent : Width;
                        var height = Orientation == ScrollOrientation.Vertical ? Container.TotalExtent : Height;
                        Container.Arrange(new Rect(X, Y, width, height));
                    }
                }
            }
        }

        protected override Size MeasureOverride(double widthConstraint, double heightConstraint)
        {
            return base.MeasureOverride(widthConstraint, heightConstraint);
        }
    }
}
