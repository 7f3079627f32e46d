/*
 * Whenever the binding context changes to an RcFile, the view replaces it with a RouteMapViewModel
 * built from that file; any other context is left as it is.
 */
namespace RC600_Editor.Views;

using RC600_Editor.Classes;
using RC600_Editor.ViewModels;

public partial class RouteMapView : Grid
{
    public RouteMapView()
    {
        InitializeComponent();
        BindingContextChanged += View_BindingContextChanged;
    }

    void View_BindingContextChanged(object? sender, EventArgs? e)
    {
        if (BindingContext is RouteMapViewModel)
        {
            // Assigning the new view model below raises this event again, and that second call
            // ends here.
            return;
        }

        if (BindingContext is RcFile rcFile)
        {
            BindingContext = new RouteMapViewModel(rcFile);
        }
    }
}
