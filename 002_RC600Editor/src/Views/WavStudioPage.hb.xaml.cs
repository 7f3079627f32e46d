using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using RC600_Editor.Classes;
using RC600_Editor.ViewModels;
using Syncfusion.Maui.Popup;
namespace RC600_Editor.Views;

public partial class WavStudioPage : ContentView, IHostedView
{
    private sealed partial class hb
    {
    }
}
