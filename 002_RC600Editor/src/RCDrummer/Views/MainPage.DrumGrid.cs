/*
 * Nests a private sealed partial class, with an empty parameterless constructor, inside the
 * DrumGridView content view.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using RC600_Editor.RCDrummer.Views;

namespace RC600_Editor.RCDrummer.Views
{
    public partial class DrumGridView : ContentView
    {
        private sealed partial class tc
        {
            public tc()
            {
            }
        }
    }
}
