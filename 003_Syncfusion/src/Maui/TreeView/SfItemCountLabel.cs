/*
 * Label showing the count of dragged items, with its text color tied to a themed bindable
 * property. The constructor links the property to a resource key and copies its value once, and
 * the change callback keeps TextColor updated whenever the theme resource changes.
 */
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the item count label class.
    /// </summary>
    internal class SfItemCountLabel : Label
    {
        #region Internal Properties

        /// <summary>
        /// Idenitifies the <see cref="DragItemCountTextColor"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty DragItemCountTextColorProperty =
             BindableProperty.Create(
                    "DragItemCountTextColor",
                     typeof(Color),
                      typeof(SfItemCountLabel),
                      Color.FromArgb("#FFFFFBFE"),
                      propertyChanged: OnDragItemCountTextColorChanged);

        internal Color DragItemCountTextColor
        {
            get { return (Color)GetValue(DragItemCountTextColorProperty); }
        }

        #endregion

        #region Constructor

        /// <summary>
        ///  Initializes a new instance of the <see cref="SfItemCountLabel"/> class.
        /// </summary>
        public SfItemCountLabel()
        {
            // An explicit, empty style stops implicit Label styles from being applied here.
            this.Style = new Style(typeof(SfItemCountLabel));
            this.SetDynamicResource(DragItemCountTextColorProperty, "SfTreeViewDragViewItemsCountIndicatorTextColor");
            // Needed because the callback does not run when the property simply keeps its default
            // after the resource lookup.
            this.TextColor = this.DragItemCountTextColor;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Copies the property value into TextColor; it does nothing when the bindable is not an
        /// SfItemCountLabel.
        /// </summary>
        private static void OnDragItemCountTextColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfItemCountLabel label = bindable as SfItemCountLabel;
            if (label != null)
            {
                label.TextColor = label.DragItemCountTextColor;
            }
        }

        #endregion
    }
}
