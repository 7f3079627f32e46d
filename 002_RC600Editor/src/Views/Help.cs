namespace RC600_Editor.Views;

/// <summary>
/// The Help screen; until its content is written it shows its title.
/// </summary>
public partial class Help : ContentView
{
    public Help()
    {
        Content = new Label { Text = "Help" };
    }
}
