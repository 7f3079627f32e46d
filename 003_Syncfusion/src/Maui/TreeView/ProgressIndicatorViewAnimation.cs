using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Syncfusion.Maui.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the animation class for progress indicator in tree view.
    /// </summary>
    internal class ProgressIndicatorViewAnimation : SfView
    {
        #region Private Fields

        /// <summary>
        /// Represents the start angle for stoke push animation. Default value is 90.
        /// </summary>
        private float startAngle = 90;

        /// <summary>
        /// Represents the end angle for stoke push animation.
        /// </summary>
        private float endAngle;

        /// <summary>
        /// Represents the maximum arc length of progress indicator in animating.
        /// </summary>
        private float maxArcLength = 290;

        /// <summary>
        /// Represents the minimum arc length of progress indicator in animating.
        /// </summary>
        private float minArcLength = 20;

        /// <summary>
        /// Represents the movement angle for stoke push animation.
        /// </summary>
        private float movementAngle = 6.5f;

        /// <summary>
        /// Represents the difference between the previous arc light animation value and the next arc light animation value.
        /// </summary>
        private float animationDiff;

        /// <summary>
        /// Represents the in progress status of loading.
        /// </summary>
        private bool inProgress;

        /// <summary>
        /// Represents the boolean value whether animation is in sweeping or stroke push status.
        /// </summary>
        private bool isInSweeping = false;

        /// <summary>
        /// Represents the progress indicator view.
        /// </summary>
        private SfView view;
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressIndicatorViewAnimation"/> class.
        /// </summary>
        /// <param name="indicatorView">The view that is animated and redrawn.</param>
        public ProgressIndicatorViewAnimation(SfView indicatorView)
        {
            // The arc starts at 90 and ends at 70, giving the minimum arc length of 20 degrees.
            this.EndAngle = this.StartAngle - this.minArcLength;
            this.view = indicatorView;
        }

        #endregion

        #region Internal Properties

        internal float StartAngle
        {
            get
            {
                return this.startAngle;
            }

            set
            {
                this.startAngle = this.ConvertAngleBasedOnQuadrant(value);
            }
        }

        internal float EndAngle
        {
            get
            {
                return this.endAngle;
            }

            set
            {
                this.endAngle = this.ConvertAngleBasedOnQuadrant(value);
            }
        }

        internal bool InProgress
        {
            set
            {
                // Turning off resets the angles; turning on starts the first sweep.
                if (this.inProgress != value)
                {
                    this.inProgress = value;
                    if (!value)
                    {
                        this.Reset();
                    }
                    else
                    {
                        this.StartAnimate();
                    }
                }
            }
        }

        internal bool IsInSweeping
        {
            get
            {
                return this.isInSweeping;
            }

            set
            {
                // Each phase change starts a new animation, which chains the sweep and push
                // phases.
                if (value != this.isInSweeping)
                {
                    this.isInSweeping = value;
                    this.StartAnimate();
                }
            }
        }
        #endregion

        #region Private Methods

        private void StartAnimate()
        {
            double start = 0;
            // The animation runs from 0 to 270, the gap between the maximum and minimum arc
            // lengths.
            double end = this.maxArcLength - this.minArcLength;
            this.animationDiff = 0;
            Animation arcLightAnimation = new Animation(SweepAnimate, start, end, null, null);
            // Frames every 15 ms over 1000 ms, easing in while sweeping and out while pushing.
            arcLightAnimation.Commit(this.view, "SweepAnimate", 15, 1000, this.isInSweeping ? Easing.CubicIn : Easing.CubicOut, this.OnAnimationCompleted);
        }

        private void OnAnimationCompleted(double arg1, bool arg2)
        {
            // Phases only flip when the animation finished normally; an abort does not start
            // another cycle.
            if (!arg2)
            {
                this.IsInSweeping = !this.IsInSweeping;
            }
        }

        private void SweepAnimate(double value)
        {
            value = double.Round(value, 3);
            // Turns the cumulative value into this frame's step, e.g. 40 then 55 gives a step of
            // 15.
            this.animationDiff = (float)value - this.animationDiff;
            // Both ends rotate by 6.5 each frame; the step is added to the start while sweeping
            // and to the end otherwise, so the arc grows and then shrinks.
            this.StartAngle = (float)(this.StartAngle - this.movementAngle - (this.IsInSweeping ? this.animationDiff : 0));
            this.EndAngle = (float)(this.EndAngle - this.movementAngle - (this.IsInSweeping ? 0 : this.animationDiff));
            this.animationDiff = (float)value;
            this.view.InvalidateDrawable();
        }

        /// <summary>
        /// Converts the angles based on its quadrant status.
        /// </summary>
        /// <param name="value">Represent the angle of arc light in animation.</param>
        /// <returns>Returns the angle based on its angle status.</returns>
        private float ConvertAngleBasedOnQuadrant(float value)
        {
            // Wraps into 0 to 360, e.g. -10 becomes 350 and 370 becomes 10; the result is rounded
            // to one decimal.
            if (value < 0)
            {
                value = 360 + value;
            }
            else if (value > 360)
            {
                value = value % 360;
            }

            return float.Round(value,1);
        }

        /// <summary>
        /// Stops the animation and resets the indicator to its initial state.
        /// </summary>
        private void Reset()
        {
            if (this.view.AnimationIsRunning("SweepAnimate"))
            {
                this.view.AbortAnimation("SweepAnimate");
            }

            // Restores the 90 and 70 starting angles; the field is set directly so no new
            // animation begins.
            this.StartAngle = 90;
            this.EndAngle = this.StartAngle - this.minArcLength;
            this.isInSweeping = false;
        }
        #endregion
    }
}
