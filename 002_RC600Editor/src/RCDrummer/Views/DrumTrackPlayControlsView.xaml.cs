/*
 * Play button clicks run the view model's command found on RootView's binding context, and any
 * exception is written to debug output instead of escaping.
 */
using System;
using Microsoft.Maui.Controls;
using RC600_Editor.RCDrummer.ViewModels;

namespace RC600_Editor.RCDrummer.Views;

public partial class DrumTrackPlayControlsView : ContentView
{
    public DrumTrackPlayControlsView()
    {
        InitializeComponent();      // create the visual tree
    }

    private async void PlayButton_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // If the binding context is not this view model type, the click does nothing.
            if (RootView.BindingContext is DrumTrackPlayControlsViewModel vm)
            {
                await vm.ExecuteCommand();
            }
        }
        catch (Exception ex)
        {
            // The handler is async void, so an uncaught exception would escape to the UI thread.
            System.Diagnostics.Debug.WriteLine(ex.Message);
        }
    }
}
