/*
 * Border in the drag view whose Background follows a themed brush property. The constructor binds
 * the property to a resource key and assigns its current brush once, and the change callback
 * reassigns Background whenever the resource supplies a new brush.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the border class in drag view.
    /// </summary>
    internal class SfNumericBorder : Border
    {
        /// <summary>
        /// Idenitifies the <see cref="NumericBorderBackground"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty NumericBorderBackgroundProperty =
             BindableProperty.Create(
                    "NumericBorderBackground",
                     typeof(Brush),
                      typeof(SfNumericBorder),
                      new SolidColorBrush(Color.FromArgb("#6750A4")),
                      propertyChanged: OnNumericBackgroundChanged);

        internal Brush NumericBorderBackground
        {
            get { return (Brush)GetValue(NumericBorderBackgroundProperty); }
        }

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SfNumericBorder"/> class.
        /// </summary>
        public SfNumericBorder()
        {
            // An explicit, empty style keeps any implicit Border style from being applied to this
            // border.
            this.Style = new Style(typeof(SfNumericBorder));
            this.SetDynamicResource(NumericBorderBackgroundProperty, "SfTreeViewDragViewItemsCountIndicatorColor");
            // Applies the brush directly, since with no matching resource the default brush is
            // kept and no change callback fires.
            this.Background = this.NumericBorderBackground;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Reassigns Background from the property rather than from newValue, and skips the update
        /// when the bindable is not an SfNumericBorder.
        /// </summary>
        private static void OnNumericBackgroundChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfNumericBorder numericBorder = bindable as SfNumericBorder;
            if (numericBorder != null)
            {
                numericBorder.Background = numericBorder.NumericBorderBackground;
            }
        }
        #endregion
    }
}
