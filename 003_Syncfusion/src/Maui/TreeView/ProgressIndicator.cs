using Syncfusion.Maui.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the custom class for progress indicator in tree view.
    /// </summary>
    internal class ProgressIndicator : SfView
    {
        /// <summary>
        /// Represent the class for progress indicator view.
        /// </summary>
        internal ProgressIndicatorViewAnimation ProgressIndicatorViewAnimation;

        /// <summary>
        /// Represents the in progress status of loading.
        /// </summary>
        private bool inProgress;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressIndicator"/> class.
        /// </summary>
        /// <param name="treeView">The tree view instance.</param>
        public ProgressIndicator(SfTreeView treeView)
        {
            // Created first because the InProgress setter forwards to it.
            this.ProgressIndicatorViewAnimation = new ProgressIndicatorViewAnimation(this);
            // Draws above child content so the arc is not hidden.
            this.DrawingOrder = DrawingOrder.AboveContent;
            this.TreeView = treeView;
            // A 34 by 34 box; the 16 by 16 arc below starts at a quarter of the size, about 8.5,
            // so it sits roughly centred.
            this.HeightRequest = 34;
            this.WidthRequest = 34;
            this.Margin = new Thickness(0, 8);
        }

        /// <summary>
        /// Gets or sets the tree view instance.
        /// </summary>
        internal SfTreeView TreeView { get; set; }

        /// <summary>
        /// Gets or sets the inprogress.
        /// </summary>
        internal bool InProgress
        {
            set
            {
                // Guard avoids restarting the animation when the same value is assigned again.
                if (this.inProgress != value)
                {
                    this.inProgress = value;
                    this.ProgressIndicatorViewAnimation.InProgress = value;
                }
            }
        }

        /// <summary>
        /// Invoked sweeping animation and draw the view
        /// </summary>
        /// <param name="canvas">Represents the canvas value for arc light drawing.</param>
        /// <param name="dirtyRect">Represents the dirty rect value for arc light drawing.</param>
        protected override void OnDraw(ICanvas canvas, RectF dirtyRect)
        {
            // Colour is read on every draw, so a change on the tree view shows on the next redraw.
            canvas.StrokeColor = this.TreeView.ProgressIndicatorColor;
            canvas.StrokeSize = 2;
            // Angles come from the animation object and are already kept between 0 and 360.
            canvas.DrawArc(new Rect(dirtyRect.Width / 4, dirtyRect.Height / 4, 16, 16), this.ProgressIndicatorViewAnimation.StartAngle, this.ProgressIndicatorViewAnimation.EndAngle, true, false);
        }

        /// <summary>
        /// Called when a property is changed.
        /// </summary>
        /// <param name="propertyName">The property name</param>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            // When the view leaves its window, the running sweep is stopped so it does not keep
            // invalidating a detached view.
            if (propertyName == "Window" && this.Window == null)
            {
                if (this.AnimationIsRunning("SweepAnimate"))
                {
                    this.AbortAnimation("SweepAnimate");
                }
            }

            base.OnPropertyChanged(propertyName);
        }
    }
}
