using Microsoft.Maui.Controls;
using MetroLog.Maui;
using Newtonsoft.Json.Linq;
using RC600_Editor.Classes;
using Syncfusion.Maui.Popup;
using Syncfusion.Maui.Inputs;
using RC600_Editor.RCDrummer.Classes;
using RC600_Editor.Services;
using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;

public partial class SettingsPage : ContentView
{
    private readonly ILicensingService _licensingService;
    /// <summary>
    /// Only the straight modes of 4/4 are offered, and picker indexes map one to one onto this
    /// list.
    /// </summary>
    private readonly List<GridMode> _gridModes = TimeSignatureHelper.GetInfo(4, 4).SupportedGridModes.Where(m => !m.IsTriplet).ToList();

    /// <summary>
    /// The settings are MainViewModel's (kept in Preferences); the licence is the licensing service's.
    /// </summary>
    public SettingsPage(MainViewModel mainViewModel, ILicensingService licensingService) : this()
    {
        _licensingService = licensingService;
        BindingContext = mainViewModel;
        GridModePicker.ItemsSource = _gridModes.Select(m => m.Name).ToList();
        // FindIndex gives -1 when no mode is the default, which leaves the picker with nothing
        // selected.
        GridModePicker.SelectedIndex = _gridModes.FindIndex(m => m.IsDefault);
        LicenseKeyEntry.Text = licensingService.LicenseKey;
        LicenseUserEntry.Text = licensingService.LicenseUser;
        // Dispatched so the label is updated on the UI thread, whichever thread raises
        // LicenseChanged.
        licensingService.LicenseChanged += (_, _) => Dispatcher.Dispatch(ShowLicenseState);
        ShowLicenseState();
    }

    private void ShowLicenseState() =>
        LicenseStateLabel.Text = _licensingService.IsDemoMode ? "Demo mode" : $"Licensed to {_licensingService.LicenseUser}";

    /// <summary>
    /// The straight grid the rhythm editor shows a track in at first.
    /// </summary>
    private void GridModePicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Index -1, with nothing selected, persists nothing.
        if (GridModePicker.SelectedIndex >= 0)
            TimeSignatureHelper.PersistGridMode(_gridModes[GridModePicker.SelectedIndex]);
    }

    private async void SetLicenseButton_Clicked(object? sender, EventArgs e)
        => await _licensingService.SetLicenseAsync(LicenseKeyEntry.Text, LicenseUserEntry.Text);

    private async void RemoveLicenseButton_Clicked(object? sender, EventArgs e)
    {
        await _licensingService.RemoveLicenseAsync();
        LicenseKeyEntry.Text = LicenseUserEntry.Text = string.Empty;
    }
}
