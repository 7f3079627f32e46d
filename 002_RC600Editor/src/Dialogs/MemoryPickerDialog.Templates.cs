/*
 * Builds MemoryPickerDialog's header, body and footer in code: each loader holds the dialog in
 * root and, when LoadDataTemplate is called, returns a fresh view that reads root's properties
 * through bindings and takes its look from root's resources.
 */
using Syncfusion.Maui.Buttons;

namespace RC600_Editor.Dialogs;

public partial class MemoryPickerDialog
{
    /// <summary>
    /// Header template loader: the popup's title.
    /// </summary>
    private sealed class HeaderTemplateLoader
    {
        public MemoryPickerDialog root;
        public object LoadDataTemplate()
        {
            var label = new Label { FontAttributes = FontAttributes.Bold };
            // The title is bound to root's HeaderTitle instead of being copied into the label.
            label.SetBinding(Label.TextProperty, new Binding(nameof(HeaderTitle), source: root));
            return label;
        }
    }

    /// <summary>
    /// Content template loader: the message and the search entry.
    /// </summary>
    private sealed class ContentTemplateLoader
    {
        /// <summary>
        /// root must be set before LoadDataTemplate runs, since its Resources are read there.
        /// </summary>
        public MemoryPickerDialog root;
        public object LoadDataTemplate()
        {
            var message = new Label();
            message.SetBinding(Label.TextProperty, new Binding(nameof(Message), source: root));
            // root.Resources must hold EntryStyle as a Style, or the lookup or the cast throws.
            return new VerticalStackLayout { Spacing = 8, Children = { message, new Entry { Style = (Style)root.Resources["EntryStyle"] } } };
        }
    }

    /// <summary>
    /// Footer template loader: the decline button and the accept chip, styled by the dialog's resources.
    /// </summary>
    private sealed class FooterTemplateLoader
    {
        public MemoryPickerDialog root;
        public object LoadDataTemplate()
        {
            // These AutomationIds are the same ones ContentDialog gives its buttons.
            var accept = new SfChip { AutomationId = "PopupAccept", Style = (Style)root.Resources["AcceptButtonStyle"] };
            accept.SetBinding(ButtonBase.TextProperty, new Binding(nameof(AcceptButtonText), source: root));
            // Only the accept chip takes its text and command from root; the decline button gets
            // just its style.
            accept.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(AcceptCommand), source: root));
            return new HorizontalStackLayout
            {
                Spacing = 8,
                HorizontalOptions = LayoutOptions.End,
                Children = { new SfButton { AutomationId = "PopupDecline", Style = (Style)root.Resources["DeclineButtonStyle"] }, accept }
            };
        }
    }
}
