namespace RC600_Editor.Views;

/// <summary>
/// Each track's WAV file of the memory in the task view.
/// </summary>
public partial class TaskViewSectionLoopWavs : ContentView
{
    public TaskViewSectionLoopWavs()
    {
        InitializeComponent();
    }
}
