/*
 * Code-behind for a content view; its constructor only loads the XAML-defined layout and adds no
 * logic.
 */
using CommunityToolkit.Mvvm.Messaging;
using Syncfusion.Maui.Themes;

using Syncfusion.Maui.Buttons;

using RC600_Editor.RCDrummer.Views;
using MetroLog.Maui;
using Microsoft.Maui.Controls.Shapes;

namespace RC600_Editor.RCDrummer.Views;

public partial class DrumPadPlayView : ContentView
{
    public DrumPadPlayView()
    {
        // Builds the elements declared in the paired XAML, so they exist before the view is shown.
        InitializeComponent();
    }
}
