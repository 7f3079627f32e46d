/*
 * Declares the page's private nested state type, whose parameterless constructor does no work.
 */
using RC600_Editor.Classes;

namespace RC600_Editor.Views;
public partial class WavStudioPage : ContentView, IHostedView
{
    private sealed partial class StudioState
    {
        public StudioState()
        {
        }
    }
}
