namespace RC600_Editor.Views;

/// <summary>
/// The Set List Manager screen; until its content is written it shows its title.
/// </summary>
public partial class SetManagerPage : ContentView
{
    public SetManagerPage()
    {
        Content = new Label { Text = "Set List Manager" };
    }
}
