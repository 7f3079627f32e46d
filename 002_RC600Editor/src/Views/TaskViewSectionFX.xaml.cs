namespace RC600_Editor.Views;

/// <summary>
/// The memory's input and track effects in the task view.
/// </summary>
public partial class TaskViewSectionFX : ContentView
{
    public TaskViewSectionFX()
    {
        InitializeComponent();
    }
}
