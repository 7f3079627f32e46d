/*
 * Drives the rhythm editor end to end against a card folder whose RHYTHM.RC0 is built byte by byte
 * here, then checks both the screen text and the file's bytes. Block lays out one track, Card
 * writes the header and fifty blocks, Open connects and reaches the drum pad screen, and Blocks
 * reads the saved file back. Each test builds its own card, and disposing the host ends the test.
 * Describe turns notes into one sorted string, so note lists can be compared without caring about
 * their order.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Midi;
using RC600_Editor.RCDrummer.Classes;
using RC600_Editor.ViewModels;
using RC600Editor.Host;
using RC600Editor.MidiOutput;
using Xunit;

namespace RC600Editor.Tests;

/// <summary>
/// The rhythm editor on a card's RHYTHM.RC0, through the drum pad screen as a user works it.
/// </summary>
[Collection("host")]
public class RhythmEditorTests
{
    /// <summary>
    /// Every track occupies exactly this many bytes. The file's size field, the chunking in Blocks
    /// and the zero padding in Card all count in multiples of it.
    /// </summary>
    const int BlockSize = 40184;

    /// <summary>ROCK 1: 120 BPM, 4/4, kick and snare on the beats over two bars.</summary>
    static readonly byte[] Rock = Block("ROCK 1", 120, 4, 4, [.. Enumerable.Repeat<(byte, byte)[]>([(36, 100), (38, 90)], 4).SelectMany(b => b)]);
    /// <summary>WALTZ: 90 BPM, 3/4, kick and two hats a bar over two bars.</summary>
    static readonly byte[] Waltz = Block("WALTZ", 90, 3, 4, [(36, 100), (42, 70), (42, 70), (36, 100), (42, 70), (42, 70)]);

    /// <summary>A track block: one note a beat (96 ticks); ten part slots, the odd ones (Vari-A..D, Ending) two bars from bar 1, the others one bar (the fills on bar 2).</summary>
    static byte[] Block(string name, short bpm, byte numerator, byte denominator, (byte note, byte velocity)[] notes)
    {
        // Bytes that are never written stay zero, so any slot or note not set below reads as
        // empty.
        var block = new byte[BlockSize];
        // The name is padded with spaces to 12 bytes. This is why the imported track's name is
        // compared only after Trim.
        Encoding.ASCII.GetBytes(name.PadRight(12)).CopyTo(block, 0);
        // BitConverter writes the tempo in the machine's byte order, as a two-byte value at
        // offsets 18 and 19.
        BitConverter.GetBytes(bpm).CopyTo(block, 18);
        (block[20], block[21]) = (numerator, denominator);
        // There are ten part slots of 16 bytes each, starting at offset 22. They end at offset
        // 181, before the notes begin at 186.
        for (int i = 0; i < 10; i++)
        {
            // Slot i starts at 22 + 16i, so slot 3 starts at 70. That slot gets 0 at +2, 2 bars at
            // +4, and the two fixed bytes at +14 and +15.
            int slot = 22 + 16 * i;
            (block[slot + 2], block[slot + 4], block[slot + 14], block[slot + 15]) = ((byte)(i % 2 == 0 && i > 0 ? 1 : 0), (byte)(i % 2 == 1 ? 2 : 1), 0xE6, 0x01);
        }
        // Each note takes 4 bytes from offset 186: note, velocity, then a step of 96 ticks. Rock's
        // fourth note (index 3, snare 38) lands at 198, 199 and 200.
        for (int i = 0; i < notes.Length; i++)
            (block[186 + 4 * i], block[187 + 4 * i], block[188 + 4 * i]) = (notes[i].note, notes[i].velocity, 96);
        return block;
    }

    /// <summary>A card with RHYTHM.RC0: the 12-byte header (its size field saying headerTracks), then 50 blocks, two holding tracks.</summary>
    static (string card, string file) Card(int headerTracks = 2)
    {
        // The header is "RHYTHM01" followed by an Int32 byte count at offset 8. With headerTracks
        // 5 that count claims 200920 bytes, although only two blocks hold tracks.
        var card = LooperFolder.Create(1);
        var file = Path.Combine(card, "ROLAND", "DATA", "RHYTHM.RC0");
        File.WriteAllBytes(file, [.. Encoding.ASCII.GetBytes("RHYTHM01"), .. BitConverter.GetBytes(headerTracks * BlockSize), .. Rock, .. Waltz, .. new byte[48 * BlockSize]]);
        return (card, file);
    }

    static (AppHost host, RcRhythmEditor editor) Open(string card)
    {
        // The editor instance is taken from MainViewModel after the page opens. The null-forgiving
        // operator assumes that navigating has created it.
        var host = TestApp.Connect(card);
        host.Run("go DrumPadPage");
        return (host, host.Services.GetRequiredService<MainViewModel>().RhythmEditor!);
    }

    /// <summary>The file's track blocks up to the first empty one, once the editor's delayed save-all has run.</summary>
    static List<byte[]> Blocks(string file)
    {
        // The sleep gives the editor's delayed save-all time to reach the disk. Reading sooner
        // would return the bytes from before the save.
        Thread.Sleep(3000);
        var data = File.ReadAllBytes(file);
        // Skips the 12-byte header and stops at the first block whose name starts with a zero
        // byte, which is how the zero padding blocks look.
        return [.. data.Skip(12).Chunk(BlockSize).TakeWhile(b => b[0] != 0)];
    }

    static string Describe(IEnumerable<RcMidiNote> notes) =>
        string.Join(" ", notes.OrderBy(n => n.PlayPosition).ThenBy(n => n.Note).Select(n => $"{n.Note}@{n.PlayPosition}v{n.Velocity}"));

    [Fact]
    public void Connect_LoadsTheRhythmFile_ListsItsTracks_AndMendsTheHeaderCount()
    {
        // The header is made to overstate the track count (5 against 2 real tracks), so the test
        // can see connecting correct it to 2 × 40184.
        var (card, file) = Card(headerTracks: 5);
        var (host, _) = Open(card);
        using (host)
        {
            var screen = host.Screen();
            Assert.Contains("[0] 1 | ROCK 1       | 120 BPM | 4/4", screen);
            Assert.Contains("[1] 2 | WALTZ        | 90 BPM | 3/4", screen);
            Assert.Equal(2 * BlockSize, BitConverter.ToInt32(File.ReadAllBytes(file), 8));
        }
    }

    [Fact]
    public void TrackCommands_NewRenameCopyPasteShiftDelete_SaveAllWritesTheBlocksInListOrder()
    {
        var (card, file) = Card();
        var (host, editor) = Open(card);
        using (host)
        {
            // The new track is added at index 2, behind the two loaded tracks.
            host.Run("tap NewTrackButton");
            host.Run("tap TrackList[2]/Rename");
            host.Run("type PromptEntry MY BEAT");
            host.Run("tap PopupAccept");
            Assert.Equal(["ROCK 1", "WALTZ", "MY BEAT"], editor.TrackNames!);
            // Pasting ROCK 1 over the renamed track replaces its name as well as its pattern. Up
            // then moves it to index 1, which gives the order Rock, Rock, Waltz.
            host.Run("tap TrackList[0]/Copy");
            host.Run("tap TrackList[2]/Paste");
            host.Run("tap TrackList[2]/Up");
            host.Run("tap SaveAllButton");
            // The first saved block must equal Rock byte for byte, showing that a pasted track is
            // written exactly as the copied one was loaded.
            Assert.Equal([Rock, Rock, Waltz], Blocks(file));
            Assert.Equal(3 * BlockSize, BitConverter.ToInt32(File.ReadAllBytes(file), 8));

            // Deleting index 1 removes the pasted copy, and the file's size field drops back to
            // two blocks.
            host.Run("tap TrackList[1]/Delete");
            host.Run("tap PopupAccept");
            host.Run("tap SaveAllButton");
            Assert.Equal([Rock, Waltz], Blocks(file));
            Assert.Equal(2 * BlockSize, BitConverter.ToInt32(File.ReadAllBytes(file), 8));
        }
    }

    [Fact]
    public void PatternEdit_NoteVelocityAndBars_GoIntoTheTrackBytes_SaveAllInDemoKeepsTheFile_EvenWithTheEditPasted()
    {
        var (card, file) = Card();
        var (host, editor) = Open(card);
        using (host)
        {
            var before = File.ReadAllBytes(file);
            // Part 1 is an odd slot, so it starts with two bars. Extending it to 4 below shows how
            // existing notes are carried into the new bars.
            host.Run("tap PartList[1]");
            host.Run("tap AddInstrumentButton");
            // A bar is 720 px wide and 384 ticks long: x 135 is tick 72.
            host.Run("tap InstrumentRows[0]/NotesView at 135,10");
            host.Run("type InstrumentRows[0]/VelocityEntry 64");
            host.Run("type BarsEntry 4");
            var track = editor.SelectedTrack!;
            var edited = host.Invoke(() => track.TrackParts[1].FetchAllRowNotes(true));
            // The second hit at 840 is 72 + 2 × 384. Going from 2 to 4 bars repeats the tapped
            // two-bar pattern into bars 3 and 4.
            Assert.Contains("25@72v64", Describe(edited));
            Assert.Contains("25@840v64", Describe(edited));

            // Parsing the track's freshly built bytes into a new RcRhythmTrack checks that the
            // edit survives serialising, and not just the in-memory rows.
            var written = host.Invoke(() => new RcRhythmTrack(track.GetNewByteData()).TrackParts[1]);
            Assert.Equal(4, written.Bars);
            Assert.Equal(Describe(edited), Describe(written.Notes));

            // Save all writes each track as loaded (or as a single-track save left it), and that save is refused in demo mode;
            // pasted over WALTZ, the edit is not saved either.
            host.Run("tap TrackList[0]/Copy");
            host.Run("tap TrackList[1]/Paste");
            host.Run("tap SaveAllButton");
            // The wait matches the delayed save-all, so an unexpected write would have happened
            // before the bytes are compared.
            Thread.Sleep(2000);
            Assert.Equal(before, File.ReadAllBytes(file));
        }
    }

    [Fact]
    public void Midi_ExportTrack1_ThenImportIt_GivesTheSameParts()
    {
        var (card, _) = Card();
        var (host, editor) = Open(card);
        using (host)
        {
            var folder = Directory.CreateTempSubdirectory("midi").FullName;
            host.Run("tap ExportMidiButton");
            host.Run("pick " + folder);
            var midi = Path.Combine(folder, "ROCK 1.mid");
            // Reading with strict checking, the export has ten MIDI tracks, one per part slot.
            Assert.Equal(10, new MidiFile(midi, true).Tracks);

            host.Run("tap ImportMidiButton");
            host.Run("pick " + midi);
            // The import is appended as a third track, and every part is compared against the
            // original ROCK 1.
            Assert.Equal(3, editor.Tracks!.Count);
            var (rock, imported) = (editor.Tracks[0], editor.Tracks[2]);
            Assert.Equal(("ROCK 1", 120, "4/4"), (imported.TrackName.Trim(), imported.Tempo, imported.TimeSignature));
            Assert.Equal(rock.TrackParts.Select(p => p.Bars), imported.TrackParts.Select(p => p.Bars));
            Assert.Equal(rock.TrackParts.Select(p => Describe(p.Notes)), imported.TrackParts.Select(p => Describe(p.Notes)));
        }
    }

    [Fact]
    public void Play_SendsTheNotesInOrderAtTheTempo_PlayHeadMoves_StopEndsIt()
    {
        var (card, _) = Card();
        var (host, editor) = Open(card);
        using (host)
        {
            // The returned port records every message it receives. Counting them before Play keeps
            // earlier traffic out of the check.
            var port = MidiOutputDevice.Open(-999);
            int start = port.Received.Count;
            host.Run("tap PlayTrackButton");
            // Only note-ons with velocity above zero are counted, because a note-on with velocity
            // 0 means note-off in MIDI.
            List<MidiMessageReceived> Notes() => port.Received.Skip(start).Where(m => m.Status == 0x90 && m.Data2 > 0).Take(4).ToList();
            TestApp.Until(host, () => Notes().Count == 4);
            var notes = Notes();
            Assert.Equal([36, 38, 36, 38], notes.Select(m => m.Data1));
            // 120 BPM: a beat every 500 ms.
            Assert.InRange((notes[3].Time - notes[0].Time).TotalMilliseconds, 1400, 2500);
            host.Run("tap StopButton");
            int stopped = port.Received.Count;
            // Waiting 600 ms covers more than one 500 ms beat. If a note were still sent after
            // Stop, the count would rise.
            Thread.Sleep(600);
            Assert.Equal(stopped, port.Received.Count);

            host.MaxWait = TimeSpan.FromSeconds(2);
            host.Run("tap PlayPartButton");
            var part = editor.SelectedTrack!.SelectedTrackPart!;
            Assert.True(part.IsPlaying);
            TestApp.Until(host, () => host.Invoke(() => part.PlayHeadPosition) > 0);
            // Checked just after it leaves zero, the play head must lie inside the first bar's 384
            // ticks (0 to 383).
            Assert.InRange(host.Invoke(() => part.PlayHeadPosition), 0, 383);
            host.Run("tap StopPartButton");
            Assert.False(part.IsPlaying);
        }
    }

    [Fact]
    public void TimeSignatures_GiveTheirGridModes_5Over16IsRefused()
    {
        var (card, _) = Card();
        var (host, editor) = Open(card);
        using (host)
        {
            (string meter, string grid)[] expected =
            [
                ("4/4", "\"Straight (16 slots/beat)\" title=\"Grid\" options: 12 ticks (8 slots/beat) | Coarse (12 slots/beat) | Straight (16 slots/beat) | Fine (24 slots/beat) | Ultra (32 slots/beat) | Ultra-Fine (48 slots/beat) | Max (96 slots/beat)"),
                ("3/4", "\"Straight (16 slots/beat)\" title=\"Grid\" options: 12 ticks (8 slots/beat) | Coarse (12 slots/beat) | Straight (16 slots/beat) | Fine (24 slots/beat) | Ultra (32 slots/beat) | Ultra-Fine (48 slots/beat) | Max (96 slots/beat)"),
                ("6/8", "\"Triplet (18 slots/beat)\" title=\"Grid\" options: 12 ticks (12 slots/beat) | Triplet (18 slots/beat) | Straight (24 slots/beat) | Fine (36 slots/beat) | Ultra (48 slots/beat) | Ultra-Fine (72 slots/beat) | Max (144 slots/beat)"),
                ("7/8", "\"Straight (8 slots/beat)\" title=\"Grid\" options: 12 ticks (4 slots/beat) | Coarse (6 slots/beat) | Straight (8 slots/beat) | Fine (12 slots/beat) | Ultra (16 slots/beat) | Ultra-Fine (24 slots/beat) | Max (48 slots/beat)"),
            ];
            // A quarter note is 96 ticks and an eighth note 48. In 4/4, 12-tick cells give 8 per
            // beat. In 6/8 a beat is 144 ticks, giving 12. In 7/8 a beat is 48 ticks, giving 4.
            foreach (var (meter, grid) in expected)
                Assert.Contains("picker #GridModePicker " + grid, host.Run("type TimeSignatureEntry " + meter));

            var screen = host.Run("type TimeSignatureEntry 5/16");
            Assert.Contains("Denominator 16 is not supported. Supported: 4 and 8.", screen);
            // The refused entry goes back to the last accepted meter, and the track keeps it.
            Assert.Contains("entry #TimeSignatureEntry \"7/8\"", screen);
            Assert.Equal("7/8", editor.SelectedTrack!.TimeSignature);
        }
    }

    [Fact]
    public void DemoMode_SaveTrackIsRefused_WithTheCodesMessage_FileUnchanged()
    {
        var (card, file) = Card();
        var (host, editor) = Open(card);
        using (host)
        {
            var before = File.ReadAllBytes(file);
            host.Run("type TempoEntry 100");
            var screen = host.Run("tap TrackList[0]/Save");
            Assert.Contains("Demo mode: Saving tracks is disabled.", screen);
            // The tempo edit stays pending: the track is still dirty and the file bytes are
            // untouched.
            Assert.True(editor.Tracks![0].IsDirty);
            Assert.Equal(before, File.ReadAllBytes(file));
        }
    }
}
