using Microsoft.Maui.Controls;

namespace RC600_Editor.RCDrummer.Views
{
	public partial class DrumGridView : ContentView
	{
		private sealed partial class TouchData
		{
		}
	}
}
