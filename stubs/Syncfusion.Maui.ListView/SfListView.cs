// Stand-in for the unavailable Syncfusion.Maui.ListView package: a list view with the one member
// the app calls, built on MAUI's CollectionView.
namespace Syncfusion.Maui.ListView;

public class SfListView : CollectionView
{
    /// <summary>
    /// Redraws the rows from start to end after their items changed in place.
    /// </summary>
    public void RefreshItem(int startIndex, int endIndex, bool canReload)
    {
        var items = ItemsSource;
        ItemsSource = null;
        ItemsSource = items;
    }
}
