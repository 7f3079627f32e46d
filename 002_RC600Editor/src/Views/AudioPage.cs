namespace RC600_Editor.Views;

/// <summary>
/// The Audio Manager screen; until its content is written it shows its title.
/// </summary>
public partial class AudioPage : ContentView
{
    public AudioPage()
    {
        Content = new Label { Text = "Audio Manager" };
    }
}
