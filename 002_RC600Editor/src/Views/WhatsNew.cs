namespace RC600_Editor.Views;

/// <summary>
/// The What's New screen; until its content is written it shows its title.
/// </summary>
public partial class WhatsNew : ContentView
{
    public WhatsNew()
    {
        Content = new Label { Text = "What's New" };
    }
}
