/*
 * Builds a popup dialog in code, adding button and entry styles to its resources before setting
 * header, content and footer templates.
 */
using RC600_Editor.Classes;
using Syncfusion.Maui.Popup;
using Syncfusion.Maui.Buttons;
using Syncfusion.Maui.Core;

namespace RC600_Editor.Dialogs
{
    public partial class MemoryPickerDialog : SfPopup
    {
        public MemoryPickerDialog()
        {
            this.InitializeComponent();

        }

        private void InitializeComponent()
        {
            SetDynamicResource(StyleProperty, "PopupStyle");
            MinimumWidthRequest = 600;
            HeightRequest = 480;
            FooterHeight = 60;

            var appResources = Application.Current.Resources;

            Resources.Add("tintConverter", new TintColourToBrushConverter());

            var declineStyle = new Style(typeof(SfButton));
            declineStyle.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = new Binding("ShowDeclineButton", source: this) });
            declineStyle.Setters.Add(new Setter { Property = ButtonBase.TextProperty, Value = new Binding("DeclineButtonText", source: this) });
            declineStyle.Setters.Add(new Setter { Property = ButtonBase.CommandProperty, Value = new Binding("DeclineCommand", source: this) });
            declineStyle.Setters.Add(new Setter { Property = SfButton.CornerRadiusProperty, Value = new CornerRadius(6) });
            declineStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 40d });
            declineStyle.Setters.Add(new Setter { Property = VisualElement.MinimumWidthRequestProperty, Value = 126d });
            declineStyle.Setters.Add(new Setter { Property = SfButton.BackgroundProperty, Value = new SolidColorBrush(Colors.White) });
            declineStyle.Setters.Add(new Setter { Property = SfButton.TextColorProperty, Value = appResources["Gray700"] });
            declineStyle.Setters.Add(new Setter { Property = ButtonBase.FontSizeProperty, Value = 12d });
            declineStyle.Setters.Add(new Setter { Property = ButtonBase.FontFamilyProperty, Value = "Roboto-Medium" });

            var declineStates = new VisualStateGroup { Name = "CommonStates" };
            declineStates.States.Add(new VisualState { Name = "Normal" });
            declineStates.States.Add(new VisualState { Name = "Disabled" });
            declineStates.States.Add(new VisualState { Name = "PointerOver" });
            var declineHovered = new VisualState { Name = "Hovered" };
            declineHovered.Setters.Add(new Setter { Property = SfButton.TextColorProperty, Value = appResources["Gray700"] });
            declineHovered.Setters.Add(new Setter { Property = SfButton.BackgroundProperty, Value = Brush.LightGoldenrodYellow });
            declineHovered.Setters.Add(new Setter { Property = ButtonBase.StrokeProperty, Value = appResources["PrimaryDark"] });
            declineHovered.Setters.Add(new Setter { Property = SfButton.StrokeThicknessProperty, Value = 2d });
            declineStates.States.Add(declineHovered);
            declineStyle.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = new VisualStateGroupList { declineStates } });
            Resources.Add("DeclineButtonStyle", declineStyle);

            var acceptStyle = new Style(typeof(SfChip));
            acceptStyle.Setters.Add(new Setter { Property = ButtonBase.CornerRadiusProperty, Value = new CornerRadius(6) });
            acceptStyle.Setters.Add(new Setter { Property = VisualElement.MinimumWidthRequestProperty, Value = 126d });
            acceptStyle.Setters.Add(new Setter { Property = ButtonBase.BackgroundProperty, Value = new Microsoft.Maui.Controls.Internals.DynamicResource("Blue100Accent") });
            acceptStyle.Setters.Add(new Setter { Property = ButtonBase.TextColorProperty, Value = Colors.White });
            acceptStyle.Setters.Add(new Setter { Property = SfChip.SelectionIndicatorColorProperty, Value = Colors.GhostWhite });
            acceptStyle.Setters.Add(new Setter { Property = ButtonBase.FontSizeProperty, Value = 16d });
            acceptStyle.Setters.Add(new Setter { Property = ButtonBase.FontFamilyProperty, Value = "Roboto-Medium" });

            var acceptStates = new VisualStateGroup { Name = "CommonStates" };
            acceptStates.States.Add(new VisualState { Name = "Normal" });
            acceptStates.States.Add(new VisualState { Name = "Disabled" });
            acceptStates.States.Add(new VisualState { Name = "PointerOver" });
            var acceptHovered = new VisualState { Name = "Hovered" };
            acceptHovered.Setters.Add(new Setter { Property = ButtonBase.StrokeProperty, Value = Brush.GhostWhite });
            acceptHovered.Setters.Add(new Setter { Property = ButtonBase.StrokeThicknessProperty, Value = 2d });
            acceptStates.States.Add(acceptHovered);
            acceptStyle.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = new VisualStateGroupList { acceptStates } });
            Resources.Add("AcceptButtonStyle", acceptStyle);

            var entryStyle = new Style(typeof(Entry));
            entryStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Fill });
            entryStyle.Setters.Add(new Setter { Property = Entry.PlaceholderProperty, Value = "type to search..." });
            Resources.Add("EntryStyle", entryStyle);

            HeaderTemplate = new DataTemplate(new HeaderTemplateLoader { root = this }.LoadDataTemplate);
            ContentTemplate = new DataTemplate(new ContentTemplateLoader { root = this }.LoadDataTemplate);
            FooterTemplate = new DataTemplate(new FooterTemplateLoader { root = this }.LoadDataTemplate);
        }
   
    }
}
