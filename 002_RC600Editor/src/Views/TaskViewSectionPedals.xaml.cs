/*
 * Code-behind for a content view that only loads its XAML layout.
 */
using Microsoft.Maui.Controls;

namespace RC600_Editor.Views;

public partial class TaskViewSectionPedals : ContentView
{
	public TaskViewSectionPedals()
	{
		InitializeComponent();
	}
}
