
/*
 * Code-behind for a content view whose layout lives in the partial XAML half.
 */
namespace RC600_Editor.RCDrummer.Views;

public partial class InstrumentRowCellView : ContentView
{
	public InstrumentRowCellView()
	{
		// Loads the XAML-declared children, so they are null before this call.
		InitializeComponent();
	}
}
