/*
 * Declares a private nested type holding a start and end zoom value, which can be set only during
 * object initialization.
 */
using RC600_Editor.Classes;
using System.Collections.Concurrent;
using Syncfusion.Maui.Inputs;


namespace RC600_Editor.Views;

public partial class WavStudioPage : ContentView, IHostedView
{
    private sealed class ZoomHistoryState
    {
        public double ZoomStart { get; init; }
        public double ZoomEnd { get; init; }
    }
}
