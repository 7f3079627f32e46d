/*
 * Merges its XAML resources into itself when constructed.
 */
namespace RC600_Editor.Resources.Styles;

public partial class AppStyles : ResourceDictionary
{
    public AppStyles() => InitializeComponent();
}
