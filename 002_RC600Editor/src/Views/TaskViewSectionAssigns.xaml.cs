namespace RC600_Editor.Views;

/// <summary>
/// The memory's assigns in the task view, section by section.
/// </summary>
public partial class TaskViewSectionAssigns : ContentView
{
    public TaskViewSectionAssigns()
    {
        InitializeComponent();
    }
}
