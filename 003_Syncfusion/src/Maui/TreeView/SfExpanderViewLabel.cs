/*
 * Label whose font size and text color come from two internal bindable properties tied to theme
 * resources. The constructor binds each property to a dynamic resource key and copies its current
 * value once. After that, the change callbacks push FontSize and TextColor whenever the resource
 * changes, so the theme keys drive the look rather than direct setters.
 */
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the expander icon image in expander content layout.
    /// </summary>
    internal class SfExpanderViewLabel : Label
    {
        #region Internal Properties

        /// <summary>
        /// Idenitifies the <see cref="ExpanderIconFontSize"/> bindable property.
        /// </summary>
        internal static new readonly BindableProperty ExpanderIconFontSizeProperty =
             BindableProperty.Create(
                    "ExpanderIconFontSize",
                     typeof(double),
                      typeof(SfExpanderViewLabel),
                      18d,
                      propertyChanged: OnExpanderItemDefaultFontSizeChanged);

        /// <summary>
        /// Idenitifies the <see cref="ExpanderColor"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty ExpanderColorProperty =
             BindableProperty.Create(
                    "ExpanderColor",
                     typeof(Color),
                      typeof(SfExpanderViewLabel),
                      Color.FromArgb("#49454F"),
                      propertyChanged: OnExpanderColorChanged);

        internal double ExpanderIconFontSize
        {
            get { return (double)GetValue(ExpanderIconFontSizeProperty); }
        }

        internal Color ExpanderColor
        {
            get { return (Color)GetValue(ExpanderColorProperty); }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SfExpanderViewLabel"/> class.
        /// </summary>
        public SfExpanderViewLabel()
        {
            // Assigning an explicit, empty style keeps any implicit Label style from being applied
            // to this label.
            this.Style = new Style(typeof(SfExpanderViewLabel));
            // If either resource key is missing, the property keeps its declared default: 18 for
            // the size, and the color given above.
            this.SetDynamicResource(ExpanderIconFontSizeProperty, "SfTreeViewNormalExpanderIconFontSize");
            this.SetDynamicResource(ExpanderColorProperty, "SfTreeViewNormalExpanderColor");

            // The callbacks run only when a value changes, so the resolved values are copied here
            // directly; this covers the default case where no resource was found.
            this.FontSize = this.ExpanderIconFontSize;
            this.TextColor = this.ExpanderColor;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Reads the property back instead of using newValue, so FontSize always matches what the
        /// bindable property holds.
        /// </summary>
        private static void OnExpanderItemDefaultFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfExpanderViewLabel label = bindable as SfExpanderViewLabel;
            label.FontSize = label!.ExpanderIconFontSize;
        }

        /// <summary>
        /// Mirrors the themed expander color into TextColor each time the resource or the property
        /// value changes.
        /// </summary>
        private static void OnExpanderColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfExpanderViewLabel label = bindable as SfExpanderViewLabel;
            label.TextColor = label!.ExpanderColor;
        }
        #endregion
    }
}
