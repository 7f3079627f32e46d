/*
 * Drives the memory and system editors on a generated card through host commands and checks the
 * screen text each command returns. Most tests change values with the buttons in ValueList rows,
 * save, and then reconnect from the home page, so the final checks read what was written to the
 * card rather than values still held in memory. Where the screen does not show a value, the test
 * reads MainViewModel's ConnectedDrive through Invoke on the UI thread. Sections and values are
 * picked by list index, so each index matches an entry's position in the factory templates.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using RC600_Editor.ViewModels;
using RC600Editor.Host;
using Xunit;
using static RC600Editor.Tests.TestApp;

namespace RC600Editor.Tests;

/// <summary>
/// The memory and system editors and the task view, driven from the host as a user does.
/// </summary>
[Collection("host")]
public class MemoryEditorTests
{
    [Fact]
    public void EditRevertResetAndSave_ReconnectShowsTheSavedValues()
    {
        var card = LooperFolder.Create(3);
        var memory2 = Path.Combine(card, "ROLAND", "DATA", "MEMORY002B.RC0");
        // Sets TRACK1's first value to 50 in copy B, the copy with the higher count, so memory 2
        // opens with Play Level 50 instead of 100.
        File.WriteAllText(memory2, Regex.Replace(File.ReadAllText(memory2), @"(<TRACK1>\s*<A>)100", "${1}50"));
        using var host = Connect(card);
        host.Run("go MemoryPage");
        host.Run("tap SONG 2");
        host.Run("tap ValueList[0]/IndexUpButton");
        host.Run("tap ValueList[0]/IndexUpButton");
        // Two steps up and one step down leave the tempo one step above where it started: 120.0 →
        // 120.1 → 120.2 → 120.1.
        Assert.Contains("Tempo | 120.1", host.Run("tap ValueList[0]/IndexDownButton"));
        Assert.Contains("Measures | 1", host.Run("tap ValueList[2]/IndexUpButton"));
        // Measures moved from AUTO to 1; Revert brings back the loaded value, AUTO.
        Assert.Contains("Measures | AUTO", host.Run("tap ValueList[2]/RevertButton"));
        // The third section group shows the 50 written into the file.
        Assert.Contains("Play Level | 50", host.Run("tap SectionGroupList[2]"));
        // Resetting Play Level puts back the factory 100, and the save that follows writes it
        // together with the changed tempo.
        host.Run("tap ValueList[0]/ResetToDefaultButton");
        host.Run("tap SaveButton");

        host.Run("go HomePage");
        // Reconnecting reloads the card, so the values below come from the saved file.
        host.Run("tap ConnectButton");
        host.Run("go MemoryPage");
        var screen = host.Run("tap SONG 2");
        Assert.Contains("Tempo | 120.1", screen);
        Assert.Contains("Measures | AUTO", screen);
        Assert.Contains("Play Level | 100", host.Run("tap SectionGroupList[2]"));
    }

    [Fact]
    public void NoteTypedJustBeforeSave_IsKept()
    {
        var card = LooperFolder.Create(1);
        using var host = Connect(card);
        host.Run("go MemoryPage");
        host.Run("tap SectionList[1]");
        host.Run("type ValueList[0]/NoteEntry hello");
        // The typed note is on screen after the save and is written to EDITOR.RCE, not to the RC0
        // file.
        Assert.Contains("#NoteEntry \"hello\"", host.Run("tap SaveButton"));
        Assert.Contains("<EditorNote>hello</EditorNote>", File.ReadAllText(Path.Combine(card, "ROLAND", "DATA", "EDITOR.RCE")));
    }

    [Fact]
    public void FxTypeChange_ShowsTheNewTypesValues()
    {
        using var host = Connect(LooperFolder.Create(1));
        host.Run("go MemoryPage");
        host.Run("tap SectionGroupList[5]");
        // The FX section opens with its first type, whose values include Lpf Rate.
        Assert.Contains("Lpf Rate | 50", host.Run("tap SectionList[1]"));
        // Stepping the Type value up to REVERB replaces the old type's values with REVERB's.
        var screen = host.Run("tap ValueList[2]/IndexUpButton");
        Assert.Contains("Type | REVERB", screen);
        Assert.Contains("Reverb Rate | 50", screen);
        Assert.DoesNotContain("Lpf Rate", screen);
    }

    [Fact]
    public void SystemValueSaved_TheSystemFileHoldsIt()
    {
        using var host = Connect(LooperFolder.Create(1));
        host.Run("go SystemPage");
        host.Run("tap SectionGroupList[0]");
        // The Memory setting shows 02 after one step up but is stored as 1, which the SETUP check
        // below expects.
        Assert.Contains("Memory | 02", host.Run("tap ValueList[0]/IndexUpButton"));
        host.Run("tap SaveButton");
        // Read on the UI thread, where ConnectedDrive is kept.
        var file = host.Invoke(() => host.Services.GetRequiredService<MainViewModel>().ConnectedDrive.SystemFile.FileName);
        Assert.Matches(@"<SETUP>\s*<A>1</A>", File.ReadAllText(file));
    }

    [Fact]
    public void TaskView_ShowsTheMemoryWithItsSectionsAndSixTracks()
    {
        using var host = Connect(LooperFolder.Create(1));
        host.Run("go MemoryPage");
        host.Run("check TaskViewCheckBox");
        // In the task view the section group list is replaced by one view of the whole memory:
        // common information and six track labels.
        var screen = host.Run("tap Tracks");
        Assert.True(host.Invoke(() => host.Services.GetRequiredService<MainViewModel>().ConnectedDrive.IsTaskView));
        Assert.DoesNotContain("#SectionGroupList", screen);
        Assert.Contains("Common Information", screen);
        Assert.Contains("Tempo | 120.0", screen);
        for (var track = 1; track <= 6; track++)
            Assert.Contains($"label \"Track {track}\"", screen);
    }

    [Fact]
    public void IndexUpPastTheMaximum_StopsAtTheMaximum()
    {
        using var host = Connect(LooperFolder.Create(1));
        host.Run("go MemoryPage");
        host.Run("tap SectionGroupList[5]");
        host.Run("tap SectionList[1]");
        host.Run("tap ValueList[1]/IndexUpButton");
        // One step up already reaches MOMENT, the maximum, so the second tap finds the button
        // disabled.
        var screen = host.Run("tap ValueList[1]/IndexUpButton");
        Assert.Contains("is disabled", screen);
        Assert.Contains("Sw Mode | MOMENT", screen);
        var swMode = host.Invoke(() => host.Services.GetRequiredService<MainViewModel>().ConnectedDrive.SelectedMemoryLocation
            .SelectedSectionGroup.SelectedSection.Values[1]);
        // Running the command directly past the maximum still leaves the value at MaxValue.
        host.Invoke(() => { swMode.IndexUpCommand.Execute(null); return 0; });
        Assert.Equal(swMode.MaxValue, swMode.Value);
    }

    [Fact]
    public void MicStereoLink_MergesTheMicPair_AlsoAfterReconnecting()
    {
        using var host = Connect(LooperFolder.Create(1));
        host.Run("go MemoryPage");
        // Without the link, each mic has its own EQ group, so Mic2 is listed.
        Assert.Contains("EQ: Mic2", host.Run("tap SectionGroupList[3]"));
        host.Run("go SystemPage");
        host.Run("tap SectionGroupList[0]");
        // The second SETUP value is stepped up and saved, after which the memory page shows one
        // merged EQ: Mic group.
        host.Run("tap ValueList[1]/IndexUpButton");
        host.Run("tap SaveButton");
        host.Run("go MemoryPage");
        var screen = host.Run("screen");
        Assert.Contains("[0] EQ: Mic (selected)", screen);
        Assert.DoesNotContain("EQ: Mic2", screen);

        host.Run("go HomePage");
        // After a reconnect the merge still holds, because it is read back from the saved system
        // file.
        host.Run("tap ConnectButton");
        host.Run("go MemoryPage");
        screen = host.Run("tap SectionGroupList[3]");
        Assert.Contains("[0] EQ: Mic (selected)", screen);
        Assert.DoesNotContain("EQ: Mic2", screen);
    }
}
