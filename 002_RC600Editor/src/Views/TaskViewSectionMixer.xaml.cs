namespace RC600_Editor.Views;

/// <summary>
/// The memory's input mixer and EQ values in the task view.
/// </summary>
public partial class TaskViewSectionMixer : ContentView
{
    public TaskViewSectionMixer()
    {
        InitializeComponent();
    }
}
