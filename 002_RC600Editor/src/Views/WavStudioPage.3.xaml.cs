using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using RC600_Editor.Classes;
using RC600_Editor.CustomControls;
using SkiaSharp.Views.Maui.Controls;

namespace RC600_Editor.Views;

public partial class WavStudioPage : ContentView, IHostedView
{
}
