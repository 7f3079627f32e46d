/*
 * Keeps the community session as a generated observable property and checks the site's version
 * answer against CurrentVersion. A newer version is announced, then offered for download in a
 * yes/no alert; any other answer counts as up to date and is reported only when the check is not
 * quiet.
 */
using RC600_Editor.Classes;

namespace RC600_Editor.ViewModels;

public partial class MainViewModel
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private CommunitySession? _communitySession;

    /// <summary>
    /// Compares the version the web site names with this one. Quiet checks (at start) say nothing
    /// when the app is up to date.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool quiet)
    {
        try
        {
            using var http = new HttpClient();
            var answer = (await http.GetStringAsync(Constants.SiteUrl(Constants.VersionCheckUrl))).Trim();
            // An answer that does not parse as a version also takes the up-to-date branch; Version
            // compares component by component, so 2.1 is newer than 2.0.9.
            if (Version.TryParse(answer, out var latest) && latest > Version.Parse(CurrentVersion))
            {
                SendNotificationMessage(NotifyMessageLevel.Information, $"RC-Editor {latest} is available (this is {CurrentVersion})");
                if (await DisplayAlert("Update available", $"RC-Editor {latest} is available. Download it now?", "update", "cancel"))
                    await Launcher.Default.OpenAsync(Constants.DownloadUrl);
            }
            else if (!quiet)
                SendNotificationMessage(NotifyMessageLevel.Information, $"RC-Editor {CurrentVersion} is up to date");
        }
        catch (Exception ex)
        {
            SendNotificationMessage(NotifyMessageLevel.Warning, "Update check failed: " + ex.Message);
        }
    }
}
