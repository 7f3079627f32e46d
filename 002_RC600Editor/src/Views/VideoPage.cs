namespace RC600_Editor.Views;

/// <summary>
/// The Videos screen; until its content is written it shows its title.
/// </summary>
public partial class VideoPage : ContentView
{
    public VideoPage()
    {
        Content = new Label { Text = "Videos" };
    }
}
