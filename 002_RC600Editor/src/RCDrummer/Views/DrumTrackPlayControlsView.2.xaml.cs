/*
 * Handles the play button click by writing trace lines to the debug and console outputs. When the
 * binding context is an RcRhythmEditor whose play-selected-track command allows it, the command is
 * run; otherwise the reason is only logged.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using RC600_Editor.RCDrummer.Classes;
using RC600_Editor.Services;
using RC600_Editor.Classes;

namespace RC600_Editor.RCDrummer.Views;

public partial class DrumTrackPlayControlsView : ContentView
{
    public DrumTrackPlayControlsView()
    {
        InitializeComponent();
    }

    async void PlayButton_Clicked(object? sender, EventArgs e)
    {
        // Direct breakpoint target - step into this line first
        System.Diagnostics.Debug.WriteLine("*** BUTTON: PlayButton_Clicked - Direct event handler ***");
        Console.WriteLine("*** BUTTON: PlayButton_Clicked - Direct event handler ***");
        
        // Hard code PlaySelectedTrack
        object? bindingContext = BindingContext;
        if (bindingContext is RcRhythmEditor rhythmVM)
        {
            Console.WriteLine("*** BUTTON: Found RcRhythmEditor, executing command ***");
            // The null-conditional call yields null when the command is missing, and null is not
            // equal to true, so a null command takes the else branch.
            if (rhythmVM.PlaySelectedTrackCommand?.CanExecute(null) == true)
            {
                Console.WriteLine("*** BUTTON: Command can execute, executing now ***");
                rhythmVM.PlaySelectedTrackCommand.Execute(null);
            }
            else
            {
                Console.WriteLine("*** BUTTON: Command cannot execute or is null ***");
            }
        }
        else
        {
            // Logs the actual context type name, or "null", so a wrong binding can be seen in the
            // console.
            Console.WriteLine($"*** BUTTON: BindingContext is not RcRhythmEditor, it's {BindingContext?.GetType().Name ?? "null"} ***");
        }
    }
}
