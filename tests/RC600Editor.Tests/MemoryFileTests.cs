/*
 * Connects to generated cards through the home page and checks the drive that MainViewModel builds
 * from them. The checks cover which copy of each memory is listed, the values a selected memory
 * holds and their defaults, 505 against 600 definitions, saving and reading back, a missing DATA
 * folder, and corrupt memory files. Tests act through host commands, through Invoke on the UI
 * thread, or directly on RcFile and its values. Value finds one value by its node path under the
 * mem root.
 */
using Microsoft.Extensions.DependencyInjection;
using RC600_Editor.Classes;
using RC600_Editor.ViewModels;
using RC600Editor.Host;
using Xunit;

namespace RC600Editor.Tests;

/// <summary>
/// Connecting to a looper folder from the home page, loading a memory, changing and saving a
/// value, and the checks connecting runs on the card's files.
/// </summary>
[Collection("host")]
public class MemoryFileTests
{
    private static (AppHost host, MainViewModel vm, string screen) Connect(string card)
    {
        var host = TestApp.Connect(card);
        // The screen is captured right after connecting, before the test runs any other command.
        return (host, host.Services.GetRequiredService<MainViewModel>(), host.Screen());
    }

    private static RcValue Value(RcFile memory, string parent, string name) =>
        memory.AllValues.Single(v => v.RootNodeName == "mem" && v.ParentNodeName == parent && v.Name == name);

    [Fact]
    public void Connect_ListsTheNewerCopyOfEachMemory_AndMakesTheEditorFile()
    {
        var card = LooperFolder.Create(3);
        var (host, vm, screen) = Connect(card);
        using (host)
        {
            Assert.True(vm.IsConnected);
            Assert.Contains("#HardwareName \"RC-600\"", screen);
            // Each memory's A copy is named MEM n with count 1 and its B copy SONG n with count 2;
            // SONG 2 is listed and MEM 2 is not, so the copy with the higher count wins.
            Assert.Contains("02: SONG 2", screen);
            Assert.DoesNotContain("MEM 2", screen);
            // Connecting creates EDITOR.RCE in DATA.
            Assert.True(File.Exists(Path.Combine(card, "ROLAND", "DATA", "EDITOR.RCE")));
        }
    }

    [Fact]
    public void Load_SelectingAMemoryBuildsItsValues_WithTheFactoryDefaults()
    {
        var card = LooperFolder.Create(2);
        var memory2 = Path.Combine(card, "ROLAND", "DATA", "MEMORY002B.RC0");
        // Changes the tempo from 1200 to 1000 in copy B and keeps its count at 2, so that copy is
        // still the newer one.
        LooperFolder.WriteMemory(memory2, File.ReadAllText(memory2).Replace("<A>1200</A>", "<A>1000</A>"), 2);
        var (host, vm, _) = Connect(card);
        using (host)
        {
            host.Run("tap 02: SONG 2");
            var memory = vm.ConnectedDrive.SelectedMemoryLocation;
            Assert.Equal("SONG 2", memory.Name);
            Assert.Contains(memory.SectionGroups, g => g.Name == "Song");
            var tempo = Value(memory, "MASTER", "A");
            Assert.Equal(1000, tempo.Value);
            host.Invoke(() => { tempo.ResetToDefaultCommand.Execute(null); return 0; });
            // The reset brings back the template value 1200, not the loaded 1000.
            Assert.Equal(1200, tempo.Value);
        }
    }

    [Fact]
    public void Load_A505Card_UsesThe505Definitions()
    {
        var (host, vm, _) = Connect(LooperFolder.Create(2, "505"));
        using (host)
        {
            var memory = vm.ConnectedDrive.SelectedMemoryLocation;
            Assert.True(memory.Is505);
            // The 505 definitions have five tracks, so TRACK5 values exist and TRACK6 values do
            // not.
            Assert.Contains(memory.AllValues, v => v.ParentNodeName == "TRACK5");
            Assert.DoesNotContain(memory.AllValues, v => v.ParentNodeName == "TRACK6");
        }
    }

    [Fact]
    public async Task ChangeAndSave_WritesTheFile_AndAReconnectReadsItBack()
    {
        var (host, vm, _) = Connect(LooperFolder.Create(2));
        using (host)
        {
            // Selection is set on the UI thread; Invoke returns the assigned memory.
            host.Invoke(() => vm.ConnectedDrive.SelectedMemoryLocation = vm.ConnectedDrive.MemoryList[1]);
            var memory = vm.ConnectedDrive.SelectedMemoryLocation;
            var level = Value(memory, "TRACK1", "A");
            // One step up marks the memory dirty; the awaited Save clears the flag.
            host.Invoke(() => { level.IndexUpCommand.Execute(null); return 0; });
            Assert.True(memory.IsDirty);
            await memory.Save();
            Assert.False(memory.IsDirty);

            host.Run("tap ConnectButton");
            host.Run("tap 02: SONG 2");
            // After the reload the level reads 101, one step above the template's 100.
            Assert.Equal(101, Value(vm.ConnectedDrive.SelectedMemoryLocation, "TRACK1", "A").Value);
        }
    }

    [Fact]
    public void Connect_WithoutADataFolder_SaysSo()
    {
        var card = LooperFolder.Create(1);
        Directory.Delete(Path.Combine(card, "ROLAND", "DATA"), true);
        var (host, vm, screen) = Connect(card);
        using (host)
        {
            // Without DATA the connection fails and a message says why.
            Assert.False(vm.IsConnected);
            Assert.Contains("Cannot find the DATA directory in the connected folder!", screen);
        }
    }

    [Fact]
    public async Task CorruptMemories_AreLeftOut_RepairedOrMarkedInvalid()
    {
        var card = LooperFolder.Create(3);
        var data = Path.Combine(card, "ROLAND", "DATA");
        // count 1 gives '@' + 1 = 'A' and count 2 gives 'B', so both copies of memories 2 and 3
        // are damaged and keep their counts.
        for (var count = 1; count <= 2; count++)
        {
            var broken = Path.Combine(data, $"MEMORY002{(char)('@' + count)}.RC0");
            // Memory 2 gets a NAME element whose end tag no longer matches.
            LooperFolder.WriteMemory(broken, File.ReadAllText(broken).Replace("</NAME>", "</NAMX>"), count);
            var noTfx = Path.Combine(data, $"MEMORY003{(char)('@' + count)}.RC0");
            var xml = File.ReadAllText(noTfx);
            // Memory 3 loses everything from "<tfx" through its end tag and one more character.
            LooperFolder.WriteMemory(noTfx, xml.Remove(xml.IndexOf("<tfx"), xml.IndexOf("</tfx>") + 7 - xml.IndexOf("<tfx")).Trim(), count);
        }

        var (host, vm, screen) = Connect(card);
        using (host)
        {
            Assert.True(vm.IsConnected);
            Assert.Contains("01: SONG 1", screen);
            // Memory 2, whose XML is broken, is left out of the list.
            Assert.DoesNotContain("SONG 2", screen);
            // The integrity check puts the missing tfx back into both copies.
            Assert.Contains("<tfx id=\"2\">", File.ReadAllText(Path.Combine(data, "MEMORY003A.RC0")));

            // Entries are made from a file path alone so ValidateMemoryFileAsync can be run on a
            // file directly.
            var entry = new RcSetListEntry(null!, Path.Combine(data, "MEMORY002B.RC0"));
            var good = new RcSetListEntry(null!, Path.Combine(data, "MEMORY001B.RC0"));
            await RcFile.ValidateMemoryFileAsync(entry);
            await RcFile.ValidateMemoryFileAsync(good);
            // The broken copy is flagged as corrupt and the good one as valid.
            Assert.True(entry.HadCorruptXml);
            Assert.True(good.HasValidXml);
        }
    }
}
