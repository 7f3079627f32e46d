using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Maui.Controls;
using MetroLog.Maui;
using MetroLog.Maui.Services;
using Newtonsoft.Json.Linq;
using RC600_Editor.Classes;
using Syncfusion.Maui.Popup;
using Syncfusion.Maui.ListView;
using Syncfusion.Maui.Inputs;
using Syncfusion.Maui.TabView;

namespace RC600_Editor.Views;

public partial class SettingsPage : ContentView
{
}
