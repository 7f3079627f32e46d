namespace RC600_Editor.Views;

/// <summary>
/// The Help screen: how the screens are used, and the online help.
/// </summary>
public partial class Help : ContentView
{
    public Help()
    {
        InitializeComponent();
    }

    private async void Link_Clicked(object? sender, EventArgs e)
        => await Launcher.Default.OpenAsync((string)((Button)sender!).CommandParameter);
}
