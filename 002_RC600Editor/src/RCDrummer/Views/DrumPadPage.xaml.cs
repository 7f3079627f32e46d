using System.ComponentModel;
using RC600_Editor.Classes;
using RC600_Editor.RCDrummer.Classes;
using RC600_Editor.Services;

namespace RC600_Editor.RCDrummer.Views;

/// <summary>
/// The rhythm editor screen: the rhythm file's tracks, the selected track's parts and the selected
/// part's instrument rows.
/// </summary>
public partial class DrumPadPage : ContentView
{
    private RcRhythmTrack? _track;
    private bool _showingGridModes;

    public DrumPadPage()
    {
        InitializeComponent();
    }

    /// <summary>A meter TimeSignatureHelper refuses leaves the track as it was, with its message.</summary>
    private void TimeSignatureEntry_Completed(object? sender, EventArgs e)
    {
        if (sender is not Entry entry || _track is not { } track) return;
        try
        {
            track.TimeSignature = entry.Text ?? string.Empty;
        }
        catch (Exception ex)
        {
            CommonObjectService.GetService<INotificationService>().SendNotificationMessage(NotifyMessageLevel.Error, ex.Message);
            entry.Text = track.TimeSignature;
        }
    }

    private void Track_BindingContextChanged(object? sender, EventArgs e)
    {
        if (_track != null) _track.PropertyChanged -= Track_PropertyChanged;
        _track = (sender as BindableObject)?.BindingContext as RcRhythmTrack;
        if (_track != null) _track.PropertyChanged += Track_PropertyChanged;
        ShowGridModes();
    }

    private void Track_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(RcRhythmTrack.SelectedGridMode)) ShowGridModes();
    }

    /// <summary>
    /// The grid modes of the track's time signature, filled here rather than bound, so that the list
    /// changing with the meter is not taken for the user's choice of a mode (which is saved as a default).
    /// </summary>
    private void ShowGridModes()
    {
        _showingGridModes = true;
        GridModePicker.ItemsSource = _track?.SelectedGridMode.TimeSignatureInfo?.SupportedGridModes.ToList();
        GridModePicker.SelectedItem = _track?.SelectedGridMode;
        _showingGridModes = false;
    }

    private void GridModePicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (!_showingGridModes && _track != null && GridModePicker.SelectedItem is GridMode mode) _track.SelectedGridMode = mode;
    }
}
