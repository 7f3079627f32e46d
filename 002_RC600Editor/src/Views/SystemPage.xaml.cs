using RC600_Editor.Classes;
using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;

/// <summary>
/// The system editor: the connected drive's system file, its section groups, sections and values.
/// </summary>
public partial class SystemPage : ContentView, IHostedView
{
    private readonly MainViewModel _mainViewModel;

    public SystemPage(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        InitializeComponent();
        BindingContext = _mainViewModel;
    }

    /// <summary>
    /// Refreshes from the connected drive each time the page is shown.
    /// </summary>
    public Task OnActivatedAsync()
    {
        BindingContext = null;
        BindingContext = _mainViewModel;
        return Task.CompletedTask;
    }

    private async void SaveButton_Clicked(object? sender, EventArgs e)
    {
        if (_mainViewModel.ConnectedDrive?.SystemFile is { } systemFile)
            await systemFile.Save();
    }
}
