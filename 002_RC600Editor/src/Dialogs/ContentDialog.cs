/*
 * A popup whose body is whatever view DialogContent holds and whose footer has decline and accept
 * buttons; both buttons only close it.
 */
using Syncfusion.Maui.Buttons;
using Syncfusion.Maui.Popup;

namespace RC600_Editor.Dialogs;

/// <summary>
/// Shows a view the caller builds (DialogContent), with accept and decline buttons that close it.
/// </summary>
public class ContentDialog : SfPopup
{
    public View? DialogContent { get; set; }
    public bool ShowAcceptButton { get; set; } = true;
    public bool ShowDeclineButton { get; set; } = true;

    public ContentDialog()
    {
        // One command object serves both buttons, so accepting and declining have the same effect
        // here.
        AcceptCommand = DeclineCommand = new Command(() => IsOpen = false);
        ContentTemplate = new DataTemplate(() => DialogContent);
        // The lambdas read DialogContent, the button texts and the Show flags when a template
        // creates its content, not in the constructor; the values are copied, not bound, so later
        // changes miss views already made.
        FooterTemplate = new DataTemplate(() => new HorizontalStackLayout
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.End,
            Children =
            {
                new SfButton { AutomationId = "PopupDecline", Text = DeclineButtonText, Command = DeclineCommand, IsVisible = ShowDeclineButton },
                new SfButton { AutomationId = "PopupAccept", Text = AcceptButtonText, Command = AcceptCommand, IsVisible = ShowAcceptButton }
            }
        });
    }
}
