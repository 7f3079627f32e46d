/*
 * Drives the memory manager page on a three-memory card and checks the results on disk, after
 * reconnecting, and in the workbooks the app opens. xUnit makes a new instance for each test, so
 * each test gets its own card and home folder, and Dispose closes the host. Connect must run
 * before vm, Memory or Level are used; it starts the host, closes the start-up popup, connects and
 * opens the manager page. Reconnect reloads the card, so the checks read saved files rather than
 * the edited objects. Values are addressed by keys such as mem|TRACK1|A|Play Level.
 */
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using RC600_Editor.Classes;
using RC600_Editor.ViewModels;
using RC600Editor.Host;
using Xunit;

namespace RC600Editor.Tests;

/// <summary>
/// The memory manager page: reorder, paste, reset, the settings basket and the two workbooks.
/// </summary>
[Collection("host")]
public class MemoryManagerTests : IDisposable
{
    /// <summary>
    /// Keys of TRACK1's and TRACK2's play level, as the basket and GetRcValueByKey take them.
    /// </summary>
    const string PlayLevel1 = "mem|TRACK1|A|Play Level", PlayLevel2 = "mem|TRACK2|A|Play Level";
    readonly string card = LooperFolder.Create(3);
    readonly AppHost host = new(Directory.CreateTempSubdirectory("rc600").FullName);
    /// <summary>
    /// Set by Connect once the container has been started.
    /// </summary>
    MainViewModel vm = null!;

    string Data(string file) => Path.Combine(card, "ROLAND", "DATA", file);

    /// <summary>Sets TRACKn's play level in both copies of a memory.</summary>
    void SetPlayLevel(int memory, int track, int level)
    {
        // Both copies are changed, so whichever copy the app picks holds the level.
        foreach (var copy in "AB")
        {
            var file = Data($"MEMORY{memory:D3}{copy}.RC0");
            // Replaces the number right after <TRACKn><A>; track 1 with level 55 gives "<TRACK1>
            // <A>55", keeping any whitespace between the tags.
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), $"(<TRACK{track}>\\s*<A>)\\d+", $"${{1}}{level}"));
        }
    }

    void Connect()
    {
        host.Start();
        // Unlike TestApp.Boot, this always taps PopupAccept after starting.
        host.Run("tap PopupAccept");
        host.Run("type LocationPathEntry " + card);
        host.Run("tap ConnectButton");
        vm = host.Services.GetRequiredService<MainViewModel>();
        host.Run("go MemoryManagerPage");
    }

    void Reconnect()
    {
        host.Run("go HomePage");
        host.Run("tap ConnectButton");
        host.Run("go MemoryManagerPage");
    }

    /// <summary>
    /// The index is zero-based, so Memory(2) is memory 3.
    /// </summary>
    RcFile Memory(int index) => vm.ConnectedDrive.MemoryCollection[index];

    /// <summary>
    /// Values are loaded on first use, so EnsureInitialized runs before the key lookup, both on the
    /// UI thread.
    /// </summary>
    int Level(int index, string key) => host.Invoke(() => { Memory(index).EnsureInitialized(); return Memory(index).GetRcValueByKey(key).Value; });

    /// <summary>The workbook the app saved and opened (it is written off the UI thread).</summary>
    XLWorkbook OpenedWorkbook()
    {
        // Waits for the background write; Single then requires exactly one opened file, which is
        // deleted once the workbook is loaded.
        TestApp.Until(host, () => host.Opened.Count > 0);
        var path = Assert.Single(host.Opened);
        var workbook = new XLWorkbook(path);
        File.Delete(path);
        return workbook;
    }

    public void Dispose() => host.Dispose();

    [Fact]
    public void MoveUp_RenumbersFilesWavesIdsAndNotes_AndMoveDownPutsItBack()
    {
        // Only memory 3 has a track folder, as where the app imported a WAV; 002_1 doesn't exist.
        Directory.CreateDirectory(Path.Combine(card, "ROLAND", "WAVE", "003_1"));
        File.WriteAllText(Path.Combine(card, "ROLAND", "WAVE", "003_1", "THREE.WAV"), "3");
        Connect();
        host.Invoke(() => Memory(2).EditorNote = "note three");

        // Moving memory 3 up swaps it with memory 2: its wave folder moves from 003_1 to 002_1,
        // its mem id becomes 1, and no temporary file is left in DATA.
        host.Run("tap MemoryList[2]/MoveUpButton");
        Assert.True(File.Exists(Path.Combine(card, "ROLAND", "WAVE", "002_1", "THREE.WAV")));
        Assert.False(File.Exists(Path.Combine(card, "ROLAND", "WAVE", "003_1", "THREE.WAV")));
        Assert.Contains("<mem id=\"1\">", File.ReadAllText(Data("MEMORY002B.RC0")));
        Assert.Empty(Directory.GetFiles(Data(""), "*.tmp"));
        Reconnect();
        // The reloaded order is SONG 1, SONG 3, SONG 2, and the note follows the moved memory.
        Assert.Equal(["SONG 1", "SONG 3", "SONG 2"], vm.ConnectedDrive.MemoryCollection.Select(m => m.Name.Trim()));
        Assert.Equal("note three", Memory(1).EditorNote);

        // Moving it back down restores the order, the folder 003_1 and the note on memory 3.
        host.Run("tap MemoryList[1]/MoveDownButton");
        Reconnect();
        Assert.Equal(["SONG 1", "SONG 2", "SONG 3"], vm.ConnectedDrive.MemoryCollection.Select(m => m.Name.Trim()));
        Assert.True(File.Exists(Path.Combine(card, "ROLAND", "WAVE", "003_1", "THREE.WAV")));
        Assert.Equal("note three", Memory(2).EditorNote);
    }

    [Fact]
    public void Drag_MovesTheMemoryOntoTheOthersPlace()
    {
        Connect();

        host.Run("drag MemoryList[0] onto MemoryList[2]");
        // Each of the three popups the drag raises is accepted.
        for (var popup = 0; popup < 3; popup++) host.Run("tap PopupAccept");

        Reconnect();
        // Dropping memory 1 onto the third place moves it there and shifts the other two up.
        Assert.Equal(["SONG 2", "SONG 3", "SONG 1"], vm.ConnectedDrive.MemoryCollection.Select(m => m.Name.Trim()));
    }

    [Fact]
    public void Paste_ReplacesTheMemoryWithTheClipboardsRc0File()
    {
        SetPlayLevel(3, 1, 55);
        Connect();

        // Puts memory 3's file path on the clipboard for the paste.
        host.Run("clip " + Data("MEMORY003B.RC0"));
        host.Run("tap MemoryList[0]/PasteButton");
        host.Run("tap PopupAccept");

        Reconnect();
        Assert.Equal("SONG 3", Memory(0).Name.Trim());
        Assert.Equal(55, Level(0, PlayLevel1));
        // The pasted content takes memory 1's place, so its mem id is rewritten to 0.
        Assert.Contains("<mem id=\"0\">", File.ReadAllText(Memory(0).FileName));
    }

    [Fact]
    public void Reset_GivesTheFactoryValues_WhichTheNextConnectReads()
    {
        SetPlayLevel(2, 1, 77);
        Connect();

        // Resetting memory 2 gives the name MEMORY02 and factory values, replacing the play level
        // of 77.
        host.Run("tap MemoryList[1]/ResetButton");

        Reconnect();
        var memory = Memory(1);
        Assert.Equal("MEMORY02", memory.Name.Trim());
        host.Invoke(() =>
        {
            memory.EnsureInitialized();
            // Notes are skipped because they have no factory default to compare.
            Assert.All(memory.AllValues.Where(v => !v.IsNote), v => Assert.Equal(memory.GetFactoryDefault(v.RootNodeName, v.ParentNodeName, v.Name), v.Value));
            return 0;
        });
    }

    [Fact]
    public void Basket_CopiesItsValuesToAnotherMemory_AndRemovesOne()
    {
        SetPlayLevel(3, 1, 55);
        SetPlayLevel(3, 2, 66);
        Connect();
        host.Run("tap MemoryList[2]");
        foreach (var key in new[] { PlayLevel1, PlayLevel2 })
            host.Run($"tap ValueList[{Memory(2).AllValues.FindIndex(v => v.Key == key)}]/AddToBasketButton");

        host.Run("tap MemoryList[0]/CopyBasketButton");
        // The copy runs before the removal, so both levels reach memory 1 and only PlayLevel2
        // stays in the basket.
        host.Run("tap BasketList[0]/RemoveFromBasketButton");

        Assert.Equal(PlayLevel2, Assert.Single(vm.MemoryManagerSettings.BasketValues).Key);
        Reconnect();
        Assert.Equal(55, Level(0, PlayLevel1));
        Assert.Equal(66, Level(0, PlayLevel2));
    }

    [Fact]
    public void Compare_WritesAWorkbookWithTheListedMemoriesValues_AfterClearAndRemove()
    {
        SetPlayLevel(2, 1, 55);
        Connect();

        host.Run("tap MemoryList[1]/CompareAddButton");
        host.Run("tap CompareClearButton");
        host.Run("tap MemoryList[0]/CompareAddButton");
        host.Run("tap MemoryList[2]/CompareAddButton");
        host.Run("tap MemoryList[1]/CompareAddButton");
        // Clear empties the list; adding 1, 3 and 2 and then removing 3 leaves memories 1 and 2 in
        // that order.
        host.Run("tap MemoryList[2]/CompareRemoveButton");
        host.Run("tap CompareRunButton");

        using var workbook = OpenedWorkbook();
        var sheet = workbook.Worksheet(1);
        // Row 7 holds one column header per listed memory, starting at column D.
        Assert.Equal(["01: SONG 1", "02: SONG 2"], new[] { sheet.Cell("D7").GetString(), sheet.Cell("E7").GetString() });
        var row = sheet.RowsUsed().Single(r => r.Cell(2).GetString() == "TRACK1" && r.Cell(3).GetString() == "Play Level");
        // Columns 4 and 5 hold memory 1's and memory 2's play level in compare order, and column 6
        // reads "No".
        Assert.Equal(["100", "55", "No"], new[] { row.Cell(4).GetString(), row.Cell(5).GetString(), row.Cell(6).GetString() });
    }

    [Fact]
    public void Document_WritesARowPerMemory()
    {
        Connect();

        host.Run("tap DocumentButton");

        using var workbook = OpenedWorkbook();
        var sheet = workbook.Worksheet(1);
        Assert.Equal("Memory ID", sheet.Cell("A7").GetString());
        // Row 7 is the header and rows 8 to 10 hold the three memories, so row 11 is empty.
        Assert.Equal(["01", "02", "03"], Enumerable.Range(8, 3).Select(r => sheet.Cell(r, 1).GetString()));
        Assert.Equal("SONG 3", sheet.Cell(10, 2).GetString());
        Assert.True(sheet.Cell(11, 1).IsEmpty());
    }
}
