/*
 * Ties a busy spinner and two status labels to view-model properties by path name, so they follow
 * their binding context.
 */
using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;

public partial class MemoryPage : ContentView, Classes.IHostedView
{
    private static void BindStatusElements(ActivityIndicator activityIndicator, Label hardwareNameLabel, Label notificationLabel)
    {
        activityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(MainViewModel.ShowActivityIndicator));
        // One flag drives both spinning and visibility, so the idle indicator takes no space.
        activityIndicator.SetBinding(IsVisibleProperty, nameof(MainViewModel.ShowActivityIndicator));

        // Dotted path reaches through the connected drive to its hardware name.
        hardwareNameLabel.SetBinding(Label.TextProperty, $"{nameof(MainViewModel.ConnectedDrive)}.{nameof(Classes.RcDrive.HardwareName)}");

        notificationLabel.SetBinding(Label.TextProperty, nameof(MainViewModel.NotificationMessage));
    }
}
