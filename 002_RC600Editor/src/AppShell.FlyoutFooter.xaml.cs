/*
 * Builds the shell's flyout footer in code: a centred, bold title label above a version label
 * whose text comes from a data binding.
 */
using Microsoft.Maui.Controls.Xaml;
using RC600_Editor.ViewModels;

namespace RC600_Editor;

public partial class AppShell : Shell
{
	public AppShell()
	{
		InitializeComponent();
	}

	private static object LoadFlyoutFooterTemplate()
	{
		var titleLabel = new Label
		{
			Text = "RC-Editor",
			Opacity = 0.9,
			TextColor = Colors.GhostWhite,
			FontAttributes = FontAttributes.Bold,
			HorizontalOptions = LayoutOptions.Center
		};

		var versionLabel = new Label
		{
			Opacity = 0.9,
			TextColor = Colors.GhostWhite,
			HorizontalOptions = LayoutOptions.Center
		};
		// The binding has no source, so it uses the BindingContext the layout inherits; a
		// CurrentVersion of 1.2 displays as "version: 1.2".
		versionLabel.SetBinding(Label.TextProperty,
			new Binding(nameof(MainViewModel.CurrentVersion), stringFormat: "version: {0}"));

		var layout = new StackLayout();
		layout.Children.Add(titleLabel);
		layout.Children.Add(versionLabel);
		return layout;
	}
}
