/*
 * Builds, for the partial shell class, a data template that lays out a flyout entry as a
 * two-column grid whose image and label bind to the entry's icon and title.
 */
using RC600_Editor.Views;

namespace RC600_Editor
{
    public partial class AppShell : Shell
    {
        // Flyout entry: icon in the narrow first column, title in the wide second column. Applies to
        // every flyout entry, replacing the default item look (FlyoutItemTemplateLoader builds it).
        private static DataTemplate CreateFlyoutItemTemplate()
        {
            // The factory lambda runs for each realized entry, so every entry gets its own grid,
            // image and label.
            return new DataTemplate(() =>
            {
                // Star weights 0.2 and 0.8 split the 200-unit width into about 40 and 160 units.
                var grid = new Grid
                {
                    WidthRequest = 200,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(new GridLength(0.2, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(0.8, GridUnitType.Star))
                    }
                };

                var icon = new Image
                {
                    HeightRequest = 28,
                    WidthRequest = 28,
                    Margin = new Thickness(6)
                };
                // The typed lambda reads Icon from the BaseShellItem binding context.
                icon.SetBinding(Image.SourceProperty, static (BaseShellItem item) => item.Icon);
                grid.Children.Add(icon);

                var title = new Label
                {
                    TextColor = Colors.GhostWhite,
                    FontAttributes = FontAttributes.Italic,
                    VerticalTextAlignment = TextAlignment.Center
                };
                // Without this the label stays in column 0 and overlaps the icon.
                Grid.SetColumn(title, 1);
                title.SetBinding(Label.TextProperty, static (BaseShellItem item) => item.Title);
                grid.Children.Add(title);

                return grid;
            });
        }
    }
}
