namespace RC600_Editor.Views;

/// <summary>
/// The Community screen; until its content is written it shows its title.
/// </summary>
public partial class Community : ContentView
{
    public Community()
    {
        Content = new Label { Text = "Community" };
    }
}
