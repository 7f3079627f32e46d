/*
 * Label used as the invalid-drop icon, whose text color follows a themed bindable property. The
 * constructor binds that property to a resource key and copies its value once, and the change
 * callback keeps TextColor in step afterwards.
 */
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the invalid drop icon label class.
    /// </summary>
    internal class SfIconLabel : Label
    {
        #region Internal Properties

        /// <summary>
        /// Idenitifies the <see cref="IconColor"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty IconColorProperty =
             BindableProperty.Create(
                    "IconColor",
                     typeof(Color),
                      typeof(SfIconLabel),
                      Color.FromArgb("#B3261E"),
                      propertyChanged: OnIconColorChanged);

        internal Color IconColor
        {
            get { return (Color)GetValue(IconColorProperty); }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SfIconLabel"/> class.
        /// </summary>
        public SfIconLabel()
        {
            // An explicit, empty style keeps implicit Label styles from applying to this label.
            this.Style = new Style(typeof(SfIconLabel));
            this.SetDynamicResource(IconColorProperty, "SfTreeViewDragViewInvalidDropIconColor");
            // Covers the case where the resource key is absent and the property keeps its default,
            // because the callback fires only on a change.
            this.TextColor = this.IconColor;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// The null check skips the update when the bindable is not an SfIconLabel.
        /// </summary>
        private static void OnIconColorChanged(BindableObject bindable,object oldValue, object newValue)
        {
            SfIconLabel iconLabel = bindable as SfIconLabel;
            if (iconLabel != null)
            {
                iconLabel.TextColor = iconLabel.IconColor;
            }
        }
        #endregion
    }
}
