using RC600_Editor.ViewModels;
using RC600_Editor.Views;
using System;

namespace RC600_Editor;

public partial class AppShell : Shell
{
	// Left-to-right order matching the editor menu above
	private static readonly string[] PageOrder =
	[
		FileViewModel.TranslationFilePage,
		FileViewModel.RhythmPage,
		FileViewModel.SketchPage,
		FileViewModel.ScorePage
	];

	private static int PageIndex(BaseShellItem item) =>
		Array.IndexOf(PageOrder, item.Title);

	public AppShell()
	{
		InitializeComponent();

#if DEBUG
		Items.Add(new ShellContent
		{
			Title = "Tests",
			ContentTemplate = new DataTemplate(() => new FileLibraryTests()),
			Route = "FileLibraryTests"
		});
#endif
	}

}
