/*
 * Adds a private, sealed, nested partial class with an empty parameterless constructor to
 * SettingsPage.
 */
namespace RC600_Editor.Views;

public partial class SettingsPage : ContentView
{
	private sealed partial class fs
	{
		public fs()
		{
		}
	}
}
