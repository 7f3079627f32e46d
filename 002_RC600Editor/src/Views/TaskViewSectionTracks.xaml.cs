/*
 * Binds each track panel to the RcFile set as this view's binding context. Every panel gets a
 * TaskTrackViewModel, reused when already present, then named and attached to the file. Track 6 is
 * shown and bound only when Is600 is true.
 */
using System;
using Microsoft.Maui.Controls;
using Syncfusion.Maui.Buttons;
using RC600_Editor.Classes;
using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;

public partial class TaskViewSectionTracks : ContentView
{
    private bool _showTrack6 = true;
    public bool ShowTrack6
    {
        get => _showTrack6;
        set
        {
            _showTrack6 = value;
            OnPropertyChanged(nameof(ShowTrack6));
        }
    }
    public TaskViewSectionTracks()
	{
		InitializeComponent();
		// Bindings refresh whenever the context changes; contexts that are not an RcFile are
		// ignored.
		BindingContextChanged += View_BindingContextChanged;
	}

    private void View_BindingContextChanged(object sender, EventArgs e)
    {
        if (BindingContext is RcFile rcFile)
        {
            UpdateBindings(rcFile);
        }
    }

    private void UpdateBindings(RcFile rcFile)
    {
        if (rcFile == null)
            return;

        ShowTrack6 = rcFile.Is600;

        UpdateTrackBinding(Track1View, "Track 1", rcFile);
        UpdateTrackBinding(Track2View, "Track 2", rcFile);
        UpdateTrackBinding(Track3View, "Track 3", rcFile);
        UpdateTrackBinding(Track4View, "Track 4", rcFile);
        UpdateTrackBinding(Track5View, "Track 5", rcFile);
        // When Is600 is false, track 6 is hidden and not attached to the new file.
        Track6View.IsVisible = ShowTrack6;
        if (ShowTrack6)
            UpdateTrackBinding(Track6View, "Track 6", rcFile);
    }

    private void UpdateTrackBinding(TrackView trackView, string trackName, RcFile rcFile)
    {
        if (trackView == null)
            return;


        // A missing or foreign context is replaced, so an existing view model is reused across
        // files.
        if (trackView.BindingContext == null || !(trackView.BindingContext is TaskTrackViewModel))
        {
            trackView.BindingContext = new TaskTrackViewModel();
        }
        var vm = trackView.BindingContext as TaskTrackViewModel;
        if (vm != null)
        {
            vm.TrackName = trackName;
            vm.Attach(rcFile);
        }
    }

}
