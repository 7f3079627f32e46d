using Microsoft.Extensions.DependencyInjection;
using RC600_Editor.Classes;
using RC600_Editor.Services;
using RC600_Editor.ViewModels;
using RC600Editor.Host;
using Xunit;

namespace RC600Editor.Tests;

/// <summary>
/// MainViewModel and the services as MauiProgram registers them: notifications, logging and
/// quitting (the licence: SettingsTests).
/// </summary>
[Collection("host")]
public class HubTests
{
    private static (AppHost host, MainViewModel vm) Boot()
    {
        var host = TestApp.Boot();
        return (host, host.Services.GetRequiredService<MainViewModel>());
    }

    [Fact]
    public void Notification_ShowsOnThePage_AndAnErrorWithExceptionPopsAnAlert()
    {
        var (host, vm) = Boot();
        using (host)
        {
            host.Invoke(() => { vm.SendNotificationMessage(NotifyMessageLevel.Information, "memory saved"); return 0; });
            Assert.Contains("#NotificationMessage \"memory saved\"", host.Screen());

            host.Invoke(() => { vm.SendNotificationMessage(NotifyMessageLevel.Error, "disk failed", new IOException("disk failed")); return 0; });
            // The alert is raised from a background task.
            TestApp.Until(host, () => host.Screen().Contains("\"disk failed\"\nbutton"));
            var screen = host.Screen();
            Assert.Contains("== popup ==", screen);
            Assert.Contains("\"disk failed\"", screen);
        }
    }

    [Fact]
    public void Logging_WritesLogFilesUnderTheCacheFolder_AndTheLogStream()
    {
        var (host, vm) = Boot();
        using (host)
        {
            Assert.True(vm.LoggingEnabled);
            host.Invoke(() => { vm.SendNotificationMessage(NotifyMessageLevel.Warning, "log line 42"); return 0; });
            // The log folder is fixed for the process by the first app started in it.
            var folder = CommonObjectService.LogFolderPath;
            Assert.Contains(Directory.GetFiles(folder), f => File.ReadAllText(f).Contains("log line 42"));
            TestApp.Until(host, () => (vm.LogStreamText ?? "").Contains("log line 42"));
            host.Invoke(() => { vm.NavigateCommand.Execute("LogView"); return 0; });
            host.WaitIdle();
            Assert.Contains("log line 42", host.Screen());
        }
    }

    [Fact]
    public void Quit_ClosesTheApp()
    {
        var (host, vm) = Boot();
        using (host)
        {
            // The menu's Quit runs MainViewModel.QuitCommand, as a click does.
            host.Run("tap Quit");
            Assert.True(host.IsClosed);
        }
    }
}
