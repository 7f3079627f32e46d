using Syncfusion.Maui.Inputs;
using MauiGesture = Microsoft.Maui.Controls.GestureStatus;
using ZentaTiaColors = RC600_Editor.Helpers.ZentaTiaColors;

namespace RC600_Editor.Views;

public partial class RouteMapView : Grid
{
    private sealed partial class SongTableSnapshotEntry
    {
    }
}
