using Syncfusion.Maui.Popup;

namespace RC600_Editor.Dialogs;

/// <summary>
/// Asks for one line of text. Result holds what the entry shows; declining clears it to null.
/// </summary>
public partial class Prompt : SfPopup
{
    public string? Placeholder { get; set; }
    public string? InitialValue { get; set; }
    public string? Result { get; set; }
    public int MaxLength { get; set; } = -1;
    public Brush? BackgroundBrush { get; set; }

    public Prompt()
    {
        InitializeComponent();
        AcceptCommand = new Command(() => IsOpen = false);
        DeclineCommand = new Command(() =>
        {
            Result = null;
            IsOpen = false;
        });
    }
}
