namespace RC600_Editor;

public partial class AppShell
{
    private AppShell shellMain;

    /// <summary>
    /// Flyout footer template loader: the title and version labels.
    /// </summary>
    private sealed class FlyoutFooterTemplateLoader
    {
        public AppShell root;
        public object[] parentValues;
        public object LoadDataTemplate() => LoadFlyoutFooterTemplate();
    }

    /// <summary>
    /// Flyout item template loader: icon and title.
    /// </summary>
    private sealed class FlyoutItemTemplateLoader
    {
        public AppShell root;
        public object[] parentValues;
        public object LoadDataTemplate() => CreateFlyoutItemTemplate().CreateContent();
    }

    /// <summary>
    /// Flyout menu item template loader: the menu item's icon and text, laid out as the items are.
    /// </summary>
    private sealed class MenuItemTemplateLoader
    {
        public AppShell root;
        public object[] parentValues;
        public object LoadDataTemplate()
        {
            var grid = (Grid)CreateFlyoutItemTemplate().CreateContent();
            ((Image)grid.Children[0]).SetBinding(Image.SourceProperty, static (MenuItem item) => item.IconImageSource);
            ((Label)grid.Children[1]).SetBinding(Label.TextProperty, static (MenuItem item) => item.Text);
            return grid;
        }
    }
}
