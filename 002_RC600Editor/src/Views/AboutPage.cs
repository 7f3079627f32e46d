using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;

/// <summary>
/// The About screen: the version, the update check and the app's links.
/// </summary>
public partial class AboutPage : ContentView
{
    private readonly MainViewModel _mainViewModel;

    public AboutPage(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        InitializeComponent();
        BindingContext = mainViewModel;
    }

    private async void CheckForUpdates_Clicked(object? sender, EventArgs e) => await _mainViewModel.CheckForUpdatesAsync(false);

    private async void Link_Clicked(object? sender, EventArgs e)
        => await Launcher.Default.OpenAsync((string)((Button)sender!).CommandParameter);
}
