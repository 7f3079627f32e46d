/*
 * Settings view whose constructor only builds the layout declared in its XAML.
 */
using RC600_Editor.Services;
using Microsoft.Extensions.DependencyInjection;

namespace RC600_Editor.Views;

public partial class SettingsPage : ContentView
{
    public SettingsPage()
    {
        InitializeComponent();
    }
}
