/*
 * Code-behind for a settings view in which checkbox change events write the new state straight
 * into static flags of other classes. The constructor queues a serial connection probe whose
 * result sets a connected or disconnected icon. The probe runs on a worker thread through Task.Run
 * and is cancelled after two seconds, with a timeout counted as a failed test.
 */
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using RC600_Editor.Data;
using RC600_Editor.Models;
using RC600_Editor.Services;
using RC600_Editor.ViewModels;
using RC600_Editor.Views;
using SkiaSharp;
using Syncfusion.Licensing;
using Syncfusion.Maui.Core.Carousel;
using Syncfusion.Maui.Inputs;
using Syncfusion.Maui.ListView;
using Syncfusion.Maui.Popup;
using Syncfusion.XPS;
using static RC600_Editor.Data.RCTemplate;
using static RC600_Editor.Models.GenericRC.RcSetup;
using static RC600_Editor.Models.GenericRC.RCTrackBase;
using static System.Net.Mime.MediaTypeNames;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace RC600_Editor.Views;

public partial class SettingsPage : ContentView
{
    private bool _loading;

    /// <summary>
    /// The token cancels after the timeout, for example 2 s. The cancellation surfaces as
    /// OperationCanceledException, which TaskCanceledException derives from, and is mapped to
    /// false. Other exceptions are not caught here.
    /// </summary>
    private async Task<bool> TestConnectionWithTimeout(string path, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            return await TestConnection(path, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Timeout → als "Test fehlgeschlagen" behandeln
            return false;
        }
    }

    public SettingsPage()
    {
        InitializeComponent();
        // Queued on the UI dispatcher so the constructor returns at once and the label updates run
        // on the UI thread after the await.
        EnableMobileControlsCheckBox.Dispatcher.DispatchAsync(async () =>
        {
            var connected = await TestConnectionWithTimeout(RCTemplate.ConnectionPath, TimeSpan.FromSeconds(2));
            // When disconnected the font family is cleared, so the disconnected icon text uses the
            // default font.
            ConnectionIconLabel.FontFamily = connected ? RCTemplate.NerdFont : "";
            ConnectionIconLabel.Text = connected ? Icons.Connected : Icons.Disconnected;
            ConnectionIconLabel.TextColor = connected ? Colors.Green : Colors.Red;
        });

    }

    private void OnToggleCheckBoxStateChanging(object? sender, Syncfusion.Maui.Inputs.StateChangingEventArgs e)
    {
        try
        {
            // StateChanging supplies the incoming state: only Checked gives true, while Unchecked
            // or Indeterminate give false. Exceptions are swallowed so none leaves the event.
            RC600_EditorSettings.ExtractTarGzRecursive = (e.NewValue == CheckBoxState.Checked);
        }
        catch (Exception)
        {

        }
    }

    private void OnEnableMobileControlsToggleCheckBoxStateChanging(object? sender, Syncfusion.Maui.Inputs.StateChangingEventArgs e)
    {
        try
        {
            // Same mapping as the recursive-unpack box; the flag changes as the checkbox does.
            RC600_EditorSettings.EnableMobileControls = (e.NewValue == CheckBoxState.Checked);
        }
        catch (Exception)
        {

        }
    }

    private async Task<bool> TestConnection(string path, CancellationToken ct)
    {
        // Task.Run keeps the blocking serial test off the UI thread; passing ct also cancels the
        // task if it has not yet started.
        return await Task.Run(() =>
        {
            using RC600Connection conn = new RC600Connection(false) { PortName = path, Baud = 250000 };
            // ct is passed on to the connection's own test as well.
            return conn.TestConnection(ct);
        }, ct);
    }

    private void OnClicked(object? sender, TappedEventArgs e)
    {
    }

    private void OnCreateDefaultsOnlyToggleCheckBoxStateChanging(object? sender, Syncfusion.Maui.Inputs.StateChangingEventArgs e)
    {
        try
        {
            // Same Checked-to-true mapping as the other boxes.
            RCTemplate.CreateDefaultOnly = (e.NewValue == CheckBoxState.Checked);
        }
        catch (Exception)
        {

        }
    }

    private void OnEnableBackupsCheckBoxStateChanging(object? sender, StateChangingEventArgs e)
    {
        try
        {
            BackupStorage.EnableBackups = (e.NewValue == CheckBoxState.Checked);
        }
        catch (Exception)
        {

        }
    }

    private sealed partial class EntryFactory
    {
        /// <summary>
        /// Both helpers pair the value with true.
        /// </summary>
        private static (string, bool) CreateEntry(string value) => (value, true);

        private static (string, bool) CreateOption(string value) => (value, true);
    }
}
