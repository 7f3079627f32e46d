/*
 * Code-behind for a content view; the constructor only loads its XAML.
 */
using Microsoft.Maui.Controls;

namespace RC600_Editor.Views;

public partial class TaskViewSectionRouting : ContentView
{
	public TaskViewSectionRouting()
	{
		InitializeComponent();
	}
}
