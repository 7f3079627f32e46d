namespace RC600_Editor.Views;

/// <summary>
/// The About screen; until its content is written it shows its title.
/// </summary>
public partial class AboutPage : ContentView
{
    public AboutPage()
    {
        Content = new Label { Text = "About" };
    }
}
