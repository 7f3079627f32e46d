/*
 * Boots the app through the platform host and checks that the home screen's text contains the
 * connect button and the location entry. It then sends "go" for each menu route and checks that
 * three things agree: the screen text, the shell's current route, and the view the navigation
 * service holds.
 */
using Microsoft.Extensions.DependencyInjection;
using RC600_Editor.Services;
using RC600Editor.Host;
using Xunit;
using static RC600Editor.Tests.TestApp;

namespace RC600Editor.Tests;

/// <summary>
/// The app booted through the platform host, as a user starts it.
/// </summary>
[Collection("host")]
public class AppTests
{
    [Fact]
    public void Boot_ShowsHomePageAndEveryMenuRouteShowsItsView()
    {
        using var host = TestApp.Boot();
        var home = host.Screen();
        Assert.Contains("#ConnectButton", home);
        Assert.Contains("#LocationPathEntry", home);

        var navigation = (NavigationService)host.Services.GetRequiredService<INavigationService>();
        var routes = new[] { "MemoryPage", "SystemPage", "MemoryManagerPage", "SetManagerPage", "AudioPage", "DrumPadPage",
            "WavStudioPage", "CommunityPage", "SettingsPage", "WhatsNew", "Video", "AboutPage", "Help", "HomePage" };
        foreach (var route in routes)
        {
            var screen = host.Run("go " + route);
            Assert.Contains($"({route})", screen);
            Assert.Equal(route, host.Shell!.CurrentItem.CurrentItem.CurrentItem.Route);
            // The content of the page the shell shows must be the same object as the navigation
            // service's current view, not merely an equal one.
            Assert.Same(navigation.CurrentView, ((ContentPage)host.Shell.CurrentPage).Content);
        }
    }
}
