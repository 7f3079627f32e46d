using Microsoft.Maui.Controls;
using MetroLog.Maui;
using Newtonsoft.Json.Linq;
using RC600_Editor.Classes;
using Syncfusion.Maui.Popup;
using Syncfusion.Maui.Inputs;

namespace RC600_Editor.Views;

public partial class SettingsPage : ContentView
{
}
