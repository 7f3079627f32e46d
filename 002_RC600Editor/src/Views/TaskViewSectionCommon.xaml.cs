namespace RC600_Editor.Views;

/// <summary>
/// The memory's name, tempo and beat and its song values; its context is a TaskCommonViewModel.
/// </summary>
public partial class TaskViewSectionCommon : ContentView
{
    public TaskViewSectionCommon()
    {
        InitializeComponent();
    }
}
