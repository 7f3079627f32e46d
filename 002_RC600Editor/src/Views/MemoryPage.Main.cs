using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;

/// <summary>
/// The memory editor: the connected drive's memories, and the selected one's section groups,
/// sections and values, or the task view of it when the drive is in task view.
/// </summary>
public partial class MemoryPage
{
    private readonly MainViewModel _mainViewModel;

    public MemoryPage(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        InitializeComponent();
        BindingContext = _mainViewModel;
        BindStatusElements(ActivityIndicator, HardwareNameLabel, NotificationLabel);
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
        if (_mainViewModel.ConnectedDrive?.SelectedMemoryLocation is { } memory)
            await memory.Save();
    }
}
