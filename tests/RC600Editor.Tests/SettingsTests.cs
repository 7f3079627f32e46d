/*
 * Exercises settings, licence handling, help pages, videos, the community page and update checks
 * through screen commands, with a local SiteServer reached through the RC600_WEB_URL environment
 * variable. Site serves a fresh copy of the site files with a chosen version.txt. Dispose clears
 * the variable after each test, so a later test reaches no site unless it starts one. The "host"
 * collection keeps these tests from running at the same time, since they share that variable.
 */
using Microsoft.Extensions.DependencyInjection;
using RC600_Editor.ViewModels;
using RC600Editor.Host;
using RC600Editor.WebSite;
using Xunit;

namespace RC600Editor.Tests;

/// <summary>
/// Settings, the help screens, videos, the community and the update check, from the screens as a
/// user reaches them; the web site is its stand-in on this machine, or out of reach.
/// </summary>
[Collection("host")]
public class SettingsTests : IDisposable
{
    /// <summary>
    /// Starts the web site's stand-in with the given latest version and points the app at it.
    /// </summary>
    private static SiteServer Site(string version)
    {
        // Each site gets its own temp folder, so rewriting version.txt never touches the files
        // copied with the build.
        var folder = Directory.CreateTempSubdirectory("site").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "site")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(folder, "version.txt"), version);
        var site = new SiteServer(folder);
        // The caller owns the returned server and disposes it. The variable is cleared in Dispose.
        Environment.SetEnvironmentVariable("RC600_WEB_URL", site.Url);
        return site;
    }

    public void Dispose() => Environment.SetEnvironmentVariable("RC600_WEB_URL", null);

    [Fact]
    public void Settings_ComeBackAfterARestart_AndAutoConnectOpensTheSavedFolder()
    {
        var home = Directory.CreateTempSubdirectory("rc600").FullName;
        var card = LooperFolder.Create(2);
        var settings = new[] { "AutoConnectOnStartup", "OnConnectPerformIntegrityChecks", "LoggingEnabled" };
        // This boot and the later AppHost share the same home folder. That shared folder is what
        // lets the settings persist across the restart.
        using (var host = TestApp.Boot(home))
        {
            host.Run("type LocationPathEntry " + card);
            host.Run("tap ConnectButton");
            host.Run("go SettingsPage");
            // Each check flips its box. The expected states after the restart show auto-connect
            // turned on and the other two turned off.
            foreach (var setting in settings)
                host.Run("check " + setting);
        }
        using (var host = new AppHost(home))
        {
            // Start already shows the card's content, so auto-connect reopened the folder saved in
            // the first session without another Connect.
            Assert.Contains("SONG 2", host.Start());
            Assert.True(host.Services.GetRequiredService<MainViewModel>().IsConnected);
            var screen = host.Run("go SettingsPage");
            Assert.Contains("#AutoConnectOnStartup [x]", screen);
            Assert.Contains("#OnConnectPerformIntegrityChecks [ ]", screen);
            Assert.Contains("#LoggingEnabled [ ]", screen);
        }
    }

    [Fact]
    public async Task Licence_AKeyEnteredInSettingsStaysInDemoMode_ThenItIsRemoved()
    {
        using var host = TestApp.Boot();
        host.Run("go SettingsPage");
        host.Run("type LicenseKeyEntry ABCD-1234");
        host.Run("type LicenseUserEntry user@example.org");
        // No site is configured here, so validation fails and the app stays in demo mode. The key
        // is still stored.
        var screen = host.Run("tap SetLicenseButton");
        Assert.Contains("#LicenseState \"Demo mode\"", screen);
        Assert.Contains("#NotificationMessage \"License validation network request failed\"", screen);
        Assert.Equal("ABCD-1234", await SecureStorage.Default.GetAsync("license_key"));

        screen = host.Run("tap RemoveLicenseButton");
        Assert.Contains("#NotificationMessage \"License has been removed successfully\"", screen);
        Assert.Contains("#LicenseKeyEntry \"\"", screen);
        Assert.Null(await SecureStorage.Default.GetAsync("license_key"));
    }

    [Fact]
    public void HelpAboutAndWhatsNew_ShowTheirText_AboutShowsTheVersion()
    {
        using var host = TestApp.Boot();
        Assert.Contains("Connecting: on the Home screen", host.Run("go Help"));
        Assert.Contains("#VersionLabel \"Version 1.0.0\"", host.Run("go AboutPage"));
        Assert.Contains("The Rhythm Editor:", host.Run("go WhatsNew"));
    }

    [Fact]
    public void Videos_ListTheChosenLoopersVideos_AndASearchFindsLoop()
    {
        using var host = TestApp.Boot();
        Assert.Contains("#VideoList (20 rows)", host.Run("go Video"));
        var screen = host.Run("type DeviceTypePicker RC505mk2");
        Assert.Contains("RC-505mk2 First Look and Review | Electronic Music Hub", screen);
        Assert.DoesNotContain("RC-600 Loop Station Tutorial", screen);

        host.Run("type VideoSearchEntry loop");
        screen = host.Run("tap VideoSearchButton");
        Assert.Contains("#VideoList (20 rows)", screen);
        Assert.Contains("RC-505mk2 loop - Tutorial #1 |", screen);
    }

    [Fact]
    public void Community_OutOfReachTheFetchFailureIsNotified_WithTheSiteThePageListsIt()
    {
        using var host = new AppHost(Directory.CreateTempSubdirectory("rc600").FullName);
        var start = host.Start();
        Assert.Contains("#NotificationMessage \"The community resources could not be fetched:", start);
        // The failure popup has to be dismissed before the page can be used.
        host.Run("tap PopupAccept");

        // The site starts after the app has booted, so the community page fetches again when it
        // opens instead of keeping the earlier failure.
        using var site = Site("1.0.0");
        var screen = host.Run("go CommunityPage");
        Assert.Contains("#MemberList (3 rows)", screen);
        Assert.Contains("Beat Academy", screen);
        Assert.Contains("Beatbox starter memories | by Loop Masters | 7 downloads", screen);
    }

    [Fact]
    public void UpdateCheck_ANewerVersionOffersTheDownload_TheSameIsUpToDate_NoSiteIsNotified()
    {
        var site = Site("9.9.0");
        using var host = TestApp.Boot();
        host.Run("go AboutPage");
        Assert.Contains("\"RC-Editor 9.9.0 is available. Download it now?\"", host.Run("tap CheckForUpdatesButton"));
        host.Run("tap PopupAccept");
        // Accepting the offer opens the download link, and host.Opened records it.
        Assert.Contains("https://looptool.example/redirect.php?m=dl", host.Opened);

        // The server is still running, so rewriting its version.txt changes the next reply. A
        // matching version is reported as up to date.
        File.WriteAllText(Path.Combine(site.Folder, "version.txt"), "1.0.0");
        Assert.Contains("#NotificationMessage \"RC-Editor 1.0.0 is up to date\"", host.Run("tap CheckForUpdatesButton"));

        // With the site gone, the same button reports the failed request as a notification.
        site.Dispose();
        Assert.Contains("#NotificationMessage \"Update check failed:", host.Run("tap CheckForUpdatesButton"));
    }
}
