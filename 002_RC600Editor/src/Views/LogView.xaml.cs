using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;

/// <summary>
/// Shows the log stream that CommonObjectService fills while logging is enabled.
/// </summary>
public partial class LogView : ContentView
{
    public LogView(MainViewModel mainViewModel)
    {
        InitializeComponent();
        BindingContext = mainViewModel;
    }
}
