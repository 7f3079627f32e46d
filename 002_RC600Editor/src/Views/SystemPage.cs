namespace RC600_Editor.Views;

/// <summary>
/// The System Editor screen; until its content is written it shows its title.
/// </summary>
public partial class SystemPage : ContentView
{
    public SystemPage()
    {
        Content = new Label { Text = "System Editor" };
    }
}
