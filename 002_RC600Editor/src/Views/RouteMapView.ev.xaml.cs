namespace RC600_Editor.Views;

public partial class RouteMapView : Grid
{
    private sealed partial class ev
    {
    }
}
