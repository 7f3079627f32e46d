using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;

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
        OnPropertyChanged(nameof(BindingContext));
        return Task.CompletedTask;
    }
}
