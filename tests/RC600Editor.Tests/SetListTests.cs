/*
 * Drives the set list manager through the AppHost command strings (type, tap, go, pick, drag) and
 * checks both the view model and the files left in the set-list folder. Open builds two
 * LooperFolder trees, connects one as the card and browses into the other as set list 1, then
 * waits for its three entries to load. Each test disposes the host it was given. Background work
 * is awaited by polling with Until on entry counts, ids and IsBusy, and FetchEntries is awaited
 * directly where a test changes files behind the app. File checks read the A and B memory copies
 * and the per-memory WAVE slot folders.
 */
using Microsoft.Extensions.DependencyInjection;
using RC600_Editor.Classes;
using RC600_Editor.ViewModels;
using RC600Editor.Host;
using Xunit;
using static RC600Editor.Tests.TestApp;

namespace RC600Editor.Tests;

/// <summary>
/// The set list manager, driven from the screen: a looper card (memories SONG 1-3, a WAV for
/// memory 2) and a set-list folder (MEM 1-3, a WAV for memory 3) browsed into set list 1.
/// </summary>
[Collection("host")]
public class SetListTests
{
    /// <summary>
    /// Returns the ROLAND subfolder, not the temp root, as folder, because that is the path picked
    /// and the one Location is compared with; prefix lets a test put digits into that folder's
    /// path.
    /// </summary>
    private static (AppHost host, RcSetList setList, string folder, string card) Open(string? home = null, string prefix = "card")
    {
        var card = LooperFolder.Create(3);
        // The card gets a WAV only for memory 2 and the set-list folder only for memory 3, so a
        // test can tell from a WAV's text which side it came from.
        AddWav(Path.Combine(card, "ROLAND"), 2);
        var folder = Path.Combine(LooperFolder.Create(3, prefix: prefix), "ROLAND");
        AddWav(folder, 3);
        var host = TestApp.Boot(home);
        host.Run("type LocationPathEntry " + card);
        host.Run("tap ConnectButton");
        host.Run("go SetManagerPage");
        host.Run("tap BrowseButton");
        host.Run("pick " + folder);
        // Only set list 1 is used. The wait needs both three entries and IsBusy false, so no test
        // starts while the folder is still being read.
        var setList = host.Invoke(() => host.Services.GetRequiredService<MainViewModel>().SetLists[0]);
        Until(host, () => host.Invoke(() => setList.Entries.Count == 3 && !setList.IsBusy));
        return (host, setList, folder, card);
    }

    private static void AddWav(string roland, int memory)
    {
        // Slot folder and file are both named from the three-digit memory number plus _1, e.g.
        // memory 2 gives WAVE/002_1/002_1.WAV; the text names the memory so later moves can be
        // traced.
        var slot = Directory.CreateDirectory(Path.Combine(roland, "WAVE", $"{memory:D3}_1")).FullName;
        File.WriteAllText(Path.Combine(slot, $"{memory:D3}_1.WAV"), $"wav of memory {memory}");
    }

    private static string[] Names(AppHost host, RcSetList setList) => host.Invoke(() => setList.Entries.Select(e => e.Name).ToArray());

    /// <summary>
    /// Reads one stored copy of memory n from the DATA folder, the A copy unless another letter is
    /// given.
    /// </summary>
    private static string Memory(string folder, int n, char copy = 'A') => File.ReadAllText(Path.Combine(folder, "DATA", $"MEMORY{n:D3}{copy}.RC0"));

    [Fact]
    public void Browse_ListsTheFolderMemoriesByName()
    {
        var (host, setList, folder, _) = Open();
        using (host)
        {
            // The folder's A copies carry the MEM n names LooperFolder wrote, while its B copies
            // carry SONG n.
            Assert.Equal(["MEM 1", "MEM 2", "MEM 3"], Names(host, setList));
            Assert.Equal(folder, setList.Location);
            Assert.Contains("entry #EntryName \"MEM 2\"", host.Screen());
        }
    }

    [Fact]
    public void DropDriveMemoryOnEntry_CopiesItsValuesAndWavs_WithIdsRenumbered()
    {
        var (host, setList, folder, card) = Open();
        using (host)
        {
            // SONG 2 is the card's memory 2 as the card list names it; dropping it on the first
            // entry writes over set-list memory 1.
            host.Run("drag SONG 2 onto Entries[0]");
            Until(host, () => host.Invoke(() => setList.Entries[0].Name == "SONG 2"));
            var memory2 = File.ReadAllText(Path.Combine(card, "ROLAND", "DATA", "MEMORY002B.RC0"));
            // Memory 2 holds id 1, since ids run from zero, and in slot 1 it must become id 0; the
            // rest of the card's B copy must arrive unchanged, and in both copies.
            Assert.Equal(memory2.Replace(" id=\"1\"", " id=\"0\""), Memory(folder, 1));
            Assert.Equal(Memory(folder, 1), Memory(folder, 1, 'B'));
            // The WAV moves into slot folder 001_1 but keeps its file name 002_1.WAV.
            Assert.Equal("wav of memory 2", File.ReadAllText(Path.Combine(folder, "WAVE", "001_1", "002_1.WAV")));
        }
    }

    [Fact]
    public void DeleteSecondOfThree_RenumbersTheLastSoNoGapIsLeft()
    {
        var (host, setList, folder, _) = Open();
        using (host)
        {
            host.Run("tap Entries[1]/DeleteButton");
            // Entries[1].MemoryId == 1 shows the old third memory was renumbered into the gap
            // before any file is checked.
            Until(host, () => host.Invoke(() => setList.Entries.Count == 2 && setList.Entries[1].MemoryId == 1 && !setList.IsBusy));
            Assert.Equal(["MEM 1", "MEM 3"], Names(host, setList));
            // After the shift the highest number is 2, so MEMORY003A is gone, memory 2 carries id
            // 1, and WAVE/002_1 holds the WAV that came from memory 3 under its old file name.
            Assert.False(File.Exists(Path.Combine(folder, "DATA", "MEMORY003A.RC0")));
            Assert.Contains("<mem id=\"1\"", Memory(folder, 2));
            Assert.Equal("wav of memory 3", File.ReadAllText(Path.Combine(folder, "WAVE", "002_1", "003_1.WAV")));
        }
    }

    [Fact]
    public void DeleteFirst_InAFolderWhosePathHoldsAMemoryNumber_RenumbersTheFilesInIt()
    {
        // The gig002_ prefix puts 002 into the folder's path; deleting the first memory must still
        // renumber the files, so MEMORY001 ends up with id 0.
        var (host, setList, folder, _) = Open(prefix: "gig002_");
        using (host)
        {
            host.Run("tap Entries[0]/DeleteButton");
            Until(host, () => host.Invoke(() => setList.Entries.Count == 2 && setList.Entries[0].MemoryId == 0 && !setList.IsBusy));
            Assert.Equal(["MEM 2", "MEM 3"], Names(host, setList));
            Assert.Contains("<mem id=\"0\"", Memory(folder, 1));
        }
    }

    [Fact]
    public async Task MemoryLeftUnderATempNameByAFailedRebase_IsRestoredAtTheNextOne()
    {
        var (host, setList, folder, _) = Open();
        using (host)
        {
            // Hiding both copies of memory 3 under a TMP_ name leaves the folder as a renumbering
            // stopped half way would; FetchEntries then reads it as it now stands.
            foreach (var copy in "AB")
                File.Move(Path.Combine(folder, "DATA", $"MEMORY003{copy}.RC0"), Path.Combine(folder, "DATA", $"TMP_MEMORY003{copy}.RC0"));
            await host.Invoke(() => setList.FetchEntries());
            host.Run("tap Entries[0]/DeleteButton");
            Until(host, () => host.Invoke(() => setList.Entries.Count == 2 && !setList.IsBusy));
            // MEM 3 is listed again after the deletion, so memory 3 was brought back from its TMP_
            // name.
            Assert.Equal(["MEM 2", "MEM 3"], Names(host, setList));
        }
    }

    [Fact]
    public async Task RenameEntry_IsReadBackFromTheFile()
    {
        var (host, setList, _, _) = Open();
        using (host)
        {
            host.Run("type Entries[1]/EntryName Encore");
            // Refetching reads the names from the files again, so Encore can only show if the
            // rename was written there.
            await host.Invoke(() => setList.FetchEntries());
            Assert.Equal(["MEM 1", "Encore", "MEM 3"], Names(host, setList));
        }
    }

    [Fact]
    public void Restart_BringsBackFolderAndDescription()
    {
        var home = Directory.CreateTempSubdirectory("rc600").FullName;
        var (host, _, folder, _) = Open(home);
        // This host is disposed before the second one boots on the same home folder, so folder and
        // description must come back from that home folder.
        using (host)
            host.Run("type SetListDescription Friday gig");

        using var again = TestApp.Boot(home);
        var setList = again.Invoke(() => again.Services.GetRequiredService<MainViewModel>().SetLists[0]);
        Until(again, () => again.Invoke(() => setList.Entries.Count == 3));
        Assert.Equal(folder, setList.Location);
        Assert.Equal("Friday gig", setList.Description);
    }

    [Fact]
    public void DropOnSetListWithoutFolder_AsksForOne_AndWritesNothing()
    {
        var card = LooperFolder.Create(2);
        using var host = TestApp.Connect(card);
        host.Run("go SetManagerPage");
        // No Browse was done, so set list 1 has no folder; the screen returned by the drag holds
        // the prompt.
        var screen = host.Run("drag SONG 1 onto SetListDropZone");
        Assert.Contains("This setlist does not have a folder, do you want to browse to one?", screen);
        host.Run("tap PopupDecline");
        var setList = host.Invoke(() => host.Services.GetRequiredService<MainViewModel>().SetLists[0]);
        Assert.False(setList.HasLocation);
        Assert.Empty(setList.Entries);
        // Declining leaves no location, no entries and no folder picker waiting.
        Assert.Null(host.WaitingPicker);
    }
}
