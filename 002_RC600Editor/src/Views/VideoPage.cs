/*
 * Fills the video list from the video service. Each change of the picker loads the latest videos
 * for the picked device type. The search button replaces the list with results for the trimmed
 * search text and the same type.
 */
using RC600_Editor.Classes;
using RC600_Editor.Services;

namespace RC600_Editor.Views;

/// <summary>
/// The Videos screen: the latest videos about the chosen looper, or those a search finds.
/// </summary>
public partial class VideoPage : ContentView
{
    private readonly IVideoService _videoService;

    public VideoPage(IVideoService videoService)
    {
        _videoService = videoService;
        InitializeComponent();
        DeviceTypePicker.ItemsSource = new[] { RcDeviceType.RC600, RcDeviceType.RC505mk2, RcDeviceType.Both };
        DeviceTypePicker.SelectedItem = RcDeviceType.Both;
    }

    /// <summary>
    /// Casts the picker's current selection, which the constructor sets to Both.
    /// </summary>
    private RcDeviceType DeviceType => (RcDeviceType)DeviceTypePicker.SelectedItem;

    private async void DeviceTypePicker_SelectedIndexChanged(object? sender, EventArgs e)
        => VideoList.ItemsSource = await _videoService.GetLatestVideosAsync(DeviceType);

    private async void VideoSearchButton_Clicked(object? sender, EventArgs e)
    {
        // Empty or whitespace-only text leaves the current list as it is.
        if (!string.IsNullOrWhiteSpace(VideoSearchEntry.Text))
            VideoList.ItemsSource = await _videoService.SearchVideosAsync(VideoSearchEntry.Text.Trim(), DeviceType);
    }
}
