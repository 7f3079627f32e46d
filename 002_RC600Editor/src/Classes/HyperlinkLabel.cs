/*
 * Shows an underlined blue label that opens its Url when tapped and takes HoverColour while the
 * pointer is over it. A pointer recognizer saves the current text colour on enter and puts it back
 * on exit through the shared _normalTextColor field, and a tap recognizer runs the launch.
 */
using Microsoft.Maui.Graphics;
using RC600_Editor.Behaviors;

namespace RC600_Editor.Classes;
public class HyperlinkLabel : Label
{
    public static readonly BindableProperty UrlProperty =
        BindableProperty.Create(
            nameof(Url),
            typeof(string),
            typeof(HyperlinkLabel),
            default(string),
            BindingMode.OneWay
#pragma warning disable MAUI0003 // https://learn.microsoft.com/dotnet/maui/fundamentals/data-binding/bindable-properties
        );
#pragma warning restore MAUI0003

    /// <summary>
    /// Defaults to GhostWhite, the colour used while hovering.
    /// </summary>
    public static readonly BindableProperty HoverColourProperty =
    BindableProperty.Create(
        nameof(HoverColour),
        typeof(Color),
        typeof(HyperlinkLabel),
        Colors.GhostWhite,
        BindingMode.OneWay
#pragma warning disable MAUI0003 // https://learn.microsoft.com/dotnet/maui/fundamentals/data-binding/bindable-properties
        );
#pragma warning restore MAUI0003

    /// <summary>
    /// Holds the colour from before the last hover; it is only set once the pointer has entered.
    /// </summary>
    private Color _normalTextColor;

    public Color HoverColour
    {
        get
        {
            return (Color)GetValue(HoverColourProperty);
        }
        set
        {
            SetValue(HoverColourProperty, value);
        }
    }

    public string Url
    {
        get
        {
            return (string)GetValue(UrlProperty);
        }
        set
        {
            SetValue(UrlProperty, value);
        }
    }

    public HyperlinkLabel()
    {
        TextDecorations = TextDecorations.Underline;
        TextColor = Colors.Blue;
        PointerGestureRecognizer pointerGestureRecognizer = new();
        pointerGestureRecognizer.PointerEntered += (s, e) =>
        {
            // Saved on every enter, so a TextColor set while hovering is replaced on exit by this
            // saved value.
            _normalTextColor = TextColor;
            TextColor = HoverColour;
        };
        pointerGestureRecognizer.PointerExited += (s, e) =>
        {
            TextColor = _normalTextColor;
        };
        pointerGestureRecognizer.PointerMoved += (s, e) =>
        {
        };
        GestureRecognizers.Add(pointerGestureRecognizer);
        // Tapping with a null or invalid Url opens nothing; the command catches what OpenAsync throws.
        GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () =>
            {
                try
                {
                    // Url is read at tap time, so a binding that changes it after construction is
                    // honoured.
                    await Launcher.OpenAsync(Url);
                }
                catch (Exception)
                {
                }
            })
        });
        CursorBehavior.SetCursor(this, CursorIcon.Hand);
        return;
    }
}
