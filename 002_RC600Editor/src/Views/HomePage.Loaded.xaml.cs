/*
 * Runs the home page's one-time startup sequence: startup errors, an elevation warning, optional
 * hardware and folder connections, a background community fetch, set-list loading, then a delayed
 * update check. Failures in awaited steps become notifications.
 */
using RC600_Editor.Classes;
using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;
public partial class HomePage : ContentView
{
    private async void HomePage_Loaded(object? sender, EventArgs e)
    {
        try
        {
            // Unsubscribing first keeps the sequence from running again if the view reloads.
            Loaded -= HomePage_Loaded;
            await ShowStartupErrors();
            pageLoaded = true;
            ConnectButton.Focus();
            if (MainViewModel.IsWindowsRunningAsAdmin)
            {
                string item = "The application is running with elevated (administrator) permissions. To ensure stability, please restart the application as a standard user.";
                _mainViewModel.SendNotificationMessage(RC600_Editor.Classes.NotifyMessageLevel.Error, item);
                await RC600_Editor.Services.DialogService.DisplayAlert("Administrator Mode", item, "OK", false);
            }
            if (_mainViewModel.AutoConnectToLooperOnStartup)
            {
                await _mainViewModel.ConnectHardware();
            }

            if (_mainViewModel.AutoConnectOnStartup)
            {
                string text = LocationPathEntry.Text;
                // A blank or missing folder path skips the connection without any message.
                if (!string.IsNullOrWhiteSpace(text) && Directory.Exists(text))
                {
                    await _mainViewModel.ConnectAsync(text);
                }
            }
            // Queued on the dispatcher without awaiting, so set lists load meanwhile; the
            // community fetch runs only when the session has no members.
            Dispatcher.Dispatch(delegate
            {
                if (_mainViewModel.CommunitySession == null)
                {
                    _mainViewModel.CommunitySession = new CommunitySession();
                }

                if (!_mainViewModel.CommunitySession.HasCommunityMembers())
                {
                    _mainViewModel.CommunitySession.FetchCommunityResources().FireAndForgetSafeAsync(delegate (Exception ex)
                    {
                        _mainViewModel.SendNotificationMessage(NotifyMessageLevel.Error, ex.Message, ex);
                    });
                }
            });
            await _mainViewModel.InitializeSetListsAsync();
            if (_mainViewModel.AutoUpdateOnStartup)
            {
                // The update check starts five seconds later and is not awaited.
                await Task.Delay(5000);
                Dispatcher.Dispatch(delegate
                {
                    _mainViewModel.CheckForUpdatesAsync(true);
                });
            }
        }
        catch (Exception ex2)
        {
            // This catch keeps exceptions inside the async void handler instead of letting them
            // escape.
            _mainViewModel.SendNotificationMessage(NotifyMessageLevel.Error, "HomePage Loaded", ex2);
        }
    }
}
