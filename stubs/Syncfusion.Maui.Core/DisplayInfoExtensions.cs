// Stand-in for the Syncfusion.Maui.Core package, which no registry here serves.
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.Core.Internals
{
    public static class DisplayInfoExtensions
    {
        /// <summary>
        /// Gets the screen size in device-independent units.
        /// </summary>
        public static Size GetScaledScreenSize(this DisplayInfo displayInfo)
        {
            var density = displayInfo.Density > 0 ? displayInfo.Density : 1;
            return new Size(displayInfo.Width / density, displayInfo.Height / density);
        }
    }
}
