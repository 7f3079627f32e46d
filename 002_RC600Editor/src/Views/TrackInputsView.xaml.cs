/*
 * Code-behind that only initializes this content view from its XAML definition.
 */
using Microsoft.Maui.Controls;

namespace RC600_Editor.Views;

public partial class TrackInputsView : ContentView
{
	public TrackInputsView()
	{
		InitializeComponent();
	}
}
