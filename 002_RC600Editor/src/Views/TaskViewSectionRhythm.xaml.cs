/*
 * Code-behind that only builds this content view from its XAML markup.
 */
using Microsoft.Maui.Controls;

namespace RC600_Editor.Views;

public partial class TaskViewSectionRhythm : ContentView
{
	public TaskViewSectionRhythm()
	{
		InitializeComponent();
	}
}
