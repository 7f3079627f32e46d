using Microsoft.Extensions.DependencyInjection;
using RC600_Editor.ViewModels;
using RC600Editor.Host;
using Xunit;

namespace RC600Editor.Tests;

/// <summary>
/// Connecting to a looper folder from the home page.
/// </summary>
[Collection("host")]
public class MemoryFileTests
{
    [Fact]
    public void Connect_ListsTheNewerCopyOfEachMemory_AndMakesTheEditorFile()
    {
        var card = LooperFolder.Create(3);
        using var host = new AppHost(Directory.CreateTempSubdirectory("rc600").FullName);
        host.Start();
        host.Run("type LocationPathEntry " + card);
        var screen = host.Run("tap ConnectButton");
        var vm = host.Services.GetRequiredService<MainViewModel>();
        Assert.True(vm.IsConnected);
        Assert.Contains("#HardwareName \"RC-600\"", screen);
        Assert.Contains("SONG 2", screen);
        Assert.DoesNotContain("MEM 2", screen);
        Assert.True(File.Exists(Path.Combine(card, "ROLAND", "DATA", "EDITOR.RCE")));
    }
}
