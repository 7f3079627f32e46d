/*
 * Label for a tree view item's text, whose font size and text color come from two themed bindable
 * properties. The constructor binds both properties to resource keys and copies their values once.
 * The change callbacks then keep FontSize and TextColor matched to the theme, so a resource change
 * restyles every such label without touching it directly.
 */
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the data content layout in expander content layout.
    /// </summary>
    internal class SfTreeViewItemLabel : Label
    {
        #region Internal Properties

        /// <summary>
        /// Idenitifies the <see cref="TreeViewItemDefaultFontSize"/> bindable property.
        /// </summary>
        internal static new readonly BindableProperty TreeViewItemDefaultFontSizeProperty =
             BindableProperty.Create(
                    "TreeViewItemDefaultFontSize",
                     typeof(double),
                      typeof(SfTreeViewItemLabel),
                      16d,
                      propertyChanged: OnTreeViewItemDefaultFontSizeChanged);

        /// <summary>
        /// Idenitifies the <see cref="ContentForegroundColor"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty ContentForegroundColorProperty =
             BindableProperty.Create(
                    "ContentForegroundColor",
                     typeof(Color),
                      typeof(SfTreeViewItemLabel),
                      Color.FromArgb("#1C1B1F"),
                      propertyChanged: OnContentForegroundColorChanged);

        internal double TreeViewItemDefaultFontSize
        {
            get { return (double)GetValue(TreeViewItemDefaultFontSizeProperty); }
        }

        internal Color ContentForegroundColor
        {
            get { return (Color)GetValue(ContentForegroundColorProperty); }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SfTreeViewItemLabel"/> class.
        /// </summary>
        public SfTreeViewItemLabel()
        {
            // An explicit, empty style keeps implicit Label styles from overriding the themed size
            // and color.
            this.Style = new Style(typeof(SfTreeViewItemLabel));
            // When a key has no matching resource, the property stays at its default: 16 for the
            // size, or the color declared above.
            this.SetDynamicResource(TreeViewItemDefaultFontSizeProperty, "SfTreeViewNormalTreeViewItemFontSize");
            this.SetDynamicResource(ContentForegroundColorProperty, "SfTreeViewNormalTreeViewItemTextColor");

            // The copy is required for the default case, because the callbacks run only when a
            // value actually changes.
            this.FontSize = this.TreeViewItemDefaultFontSize;
            this.TextColor = this.ContentForegroundColor;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Pushes the themed font size into FontSize by reading the property back, so both always
        /// agree.
        /// </summary>
        private static void OnTreeViewItemDefaultFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeViewItemLabel label = bindable as SfTreeViewItemLabel;
            label.FontSize = label!.TreeViewItemDefaultFontSize;
        }

        /// <summary>
        /// Keeps TextColor equal to the themed foreground color after each change of the resource
        /// or the property.
        /// </summary>
        private static void OnContentForegroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeViewItemLabel label = bindable as SfTreeViewItemLabel;
            label.TextColor = label!.ContentForegroundColor;
        }
        #endregion
    }
}
