namespace RC600_Editor.RCDrummer.Views;

/// <summary>
/// The rhythm editor screen; until its content is written it shows its title.
/// </summary>
public partial class DrumPadPage : ContentView
{
    public DrumPadPage()
    {
        Content = new Label { Text = "Rhythm Editor" };
    }
}
