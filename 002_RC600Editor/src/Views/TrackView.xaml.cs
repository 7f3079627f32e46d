namespace RC600_Editor.Views;

/// <summary>
/// One track in the task view; its context is a TaskTrackViewModel.
/// </summary>
public partial class TrackView : ContentView
{
    public TrackView()
    {
        InitializeComponent();
    }
}
