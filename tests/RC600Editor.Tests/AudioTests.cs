/*
 * Tests the audio page and the WAV studio against a looper folder made by LooperFolder.Create,
 * using sine tones written by Tone. Each test connects a host to that folder and opens a route
 * with "go". It then drives the page through the host's text commands (tap, pick, drag) and checks
 * both the returned screen text and the files left on disk. Conditions that only hold once
 * background work is done are passed to Until rather than asserted at once.
 */
using AudioOutput;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RC600Editor.Host;
using Xunit;
using static RC600Editor.Tests.TestApp;

namespace RC600Editor.Tests;

/// <summary>
/// The audio manager and the WAV studio, on tone WAVs made here, driven from the screen.
/// </summary>
[Collection("host")]
public class AudioTests
{
    /// <summary>
    /// Writes a 440 Hz sine at the given rate, channel count and length as a 16-bit PCM WAV, and
    /// returns the path so callers can use it inline. For example, 48000 Hz, 1 channel and 2.0
    /// seconds gives 96000 samples. Gain defaults to half scale; a lower gain leaves headroom for
    /// the normalize check.
    /// </summary>
    private static string Tone(string path, int rate, int channels, double seconds, float gain = 0.5f)
    {
        var tone = new SignalGenerator(rate, channels) { Frequency = 440, Gain = gain, Type = SignalGeneratorType.Sin };
        WaveFileWriter.CreateWaveFile16(path, tone.Take(TimeSpan.FromSeconds(seconds)));
        return path;
    }

    /// <summary>
    /// The caller owns the returned host and must dispose it, as the tests do with using.
    /// </summary>
    private static AppHost Connect(string card, string route)
    {
        var host = TestApp.Connect(card);
        host.Run("go " + route);
        return host;
    }

    /// <summary>
    /// The WAV of a track in memory 1: the folder and the file share the name "001_" plus the track
    /// number, so track 2 gives ROLAND/WAVE/001_2/001_2.WAV.
    /// </summary>
    private static string TrackWav(string card, int track) =>
        Path.Combine(card, "ROLAND", "WAVE", $"001_{track}", $"001_{track}.WAV");

    /// <summary>
    /// TrackList is 0-based, so TrackList[1] is Track 2. The 2-second mono tone is offered as 120.0
    /// BPM, one bar of 4/4: 4 beats of 0.5 s each.
    /// </summary>
    [Fact]
    public void Import_ConvertsToTheLoopersFormat_AndTheChosenBpmBecomesTheMemoryTempo()
    {
        var card = LooperFolder.Create(1);
        var mono = Tone(Path.Combine(card, "mono48.wav"), 48000, 1, 2.0);
        using var host = Connect(card, "AudioPage");
        host.Run("tap TrackList[1]/ImportButton");
        Assert.Contains("120.0 BPM: 1 bar of 4/4", host.Run("pick " + mono));
        // The BPM picker is modal: another track's Import under it is out of reach.
        Assert.Contains("! 'TrackList[2]/ImportButton' is under the open popup", host.Run("tap TrackList[2]/ImportButton"));
        Assert.Null(host.WaitingPicker);
        host.Run("tap 240");
        host.Run("tap PopupAccept");
        // The WAV is written after the popup closes, so the test waits for the track row to show
        // the file and its 2.00-second length.
        Until(host, () => host.Screen().Contains("Track 2 | 001_2.WAV | 2.00"));

        using (var reader = new WaveFileReader(TrackWav(card, 2)))
        {
            // The 48 kHz mono source must come out as 44.1 kHz stereo 32-bit float, with its
            // length kept.
            Assert.Equal((44100, 2, 32, WaveFormatEncoding.IeeeFloat),
                (reader.WaveFormat.SampleRate, reader.WaveFormat.Channels, reader.WaveFormat.BitsPerSample, reader.WaveFormat.Encoding));
            Assert.Equal(2.0, reader.TotalTime.TotalSeconds, 2);
        }
        // The chosen 240 BPM must appear in the memory file as 2400, ten times the tempo.
        Until(host, () => File.ReadAllText(Path.Combine(card, "ROLAND", "DATA", "MEMORY001B.RC0")).Contains("<A>2400</A>"));
    }

    [Fact]
    public void ExportDeletePlayAndStop()
    {
        var card = LooperFolder.Create(1);
        Directory.CreateDirectory(Path.GetDirectoryName(TrackWav(card, 1))!);
        Tone(TrackWav(card, 1), 44100, 2, 2.0);
        var folder = Directory.CreateTempSubdirectory("export").FullName;
        using var host = Connect(card, "AudioPage");

        // The first tap starts one device, and the wait ends once its position has moved past
        // zero. The second tap must have stopped playback by the time it returns, since the check
        // that follows does not wait.
        host.Run("tap TrackList[0]/PlayButton");
        Until(host, () => AudioOutputDevice.Open.Any(d => d.PlaybackState == PlaybackState.Playing && d.Position > TimeSpan.Zero));
        host.Run("tap TrackList[0]/PlayButton");
        Assert.DoesNotContain(AudioOutputDevice.Open, d => d.PlaybackState == PlaybackState.Playing);
        // Play all relabels its button "Stop all", and tapping it again stops every open device
        // before returning.
        Assert.Contains("#PlayAllButton \"Stop all\"", host.Run("tap PlayAllButton"));
        Until(host, () => AudioOutputDevice.Open.Any(d => d.PlaybackState == PlaybackState.Playing));
        host.Run("tap PlayAllButton");
        Assert.DoesNotContain(AudioOutputDevice.Open, d => d.PlaybackState == PlaybackState.Playing);

        host.Run("tap TrackList[0]/ExportButton");
        host.Run("pick " + folder);
        // Export copies the track's WAV unchanged, under its own file name, into the picked
        // folder.
        Assert.Equal(File.ReadAllBytes(TrackWav(card, 1)), File.ReadAllBytes(Path.Combine(folder, "001_1.WAV")));
        // After Delete, the row for Track 1 stays in the list while its WAV file is gone.
        Assert.Contains("[0] Track 1\n", host.Run("tap TrackList[0]/DeleteButton"));
        Assert.False(File.Exists(TrackWav(card, 1)));
    }

    /// <summary>
    /// The import is rejected with a message that names the picked path.
    /// </summary>
    [Fact]
    public void Import_OfAFileThatIsNoWav_GivesTheMessage_AndWritesNothing()
    {
        var card = LooperFolder.Create(1);
        var m4a = Path.Combine(card, "song.m4a");
        File.WriteAllText(m4a, "not audio");
        using var host = Connect(card, "AudioPage");
        host.Run("tap TrackList[0]/ImportButton");
        Assert.Contains("could not convert " + m4a + " to RC WAV format", host.Run("pick " + m4a));
        // Nothing is created under WAVE, not even the track's folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(card, "ROLAND", "WAVE")));
    }

    [Fact]
    public void WavStudio_TreeToPaletteToSlots_Generate_AndNormalize()
    {
        var card = LooperFolder.Create(1);
        Directory.CreateDirectory(Path.GetDirectoryName(TrackWav(card, 1))!);
        Tone(TrackWav(card, 1), 44100, 2, 2.0, 0.1f);
        var clip = Tone(Path.Combine(card, "clip.wav"), 44100, 2, 2.3);
        var output = Directory.CreateTempSubdirectory("studio").FullName;
        using var host = Connect(card, "WavStudioPage");
        // The output folder is chosen first, because Generate and Normalize write their files into
        // it.
        host.Run("tap BrowseFolder");
        host.Run("pick " + output);

        // The memory's WAV comes with the memory's tempo; the clip has none, so it is asked once.
        Assert.DoesNotContain("== popup", host.Run("drag 001_1.WAV onto slotsList[0]/slotsListItem"));
        host.Run("tap Import");
        Assert.Contains("== popup", host.Run("pick " + clip));
        host.Run("tap 104.3");
        host.Run("tap PopupAccept");
        // The clip is the second palette entry, after 001_1.WAV; slot index 4 is Beat 5, and it
        // shows the converted clip_rc.WAV.
        var screen = host.Run("drag paletteList[1]/paletteListItem onto slotsList[4]/slotsListItem");
        Assert.Contains("[0] Beat 1 | 001_1.WAV", screen);
        Assert.Contains("[4] Beat 5 | clip_rc.WAV", screen);
        // A slot dropped back onto itself keeps its clip.
        Assert.Contains("[4] Beat 5 | clip_rc.WAV", host.Run("drag slotsList[4]/slotsListItem onto slotsList[4]/slotsListItem"));

        host.Run("tap Generate");
        // Exactly one generated file is expected. 4 × 4 × 22050 = 352,800 sample frames, where
        // 22050 frames at 44.1 kHz is half a second, one beat at 120 BPM.
        var generated = Directory.GetFiles(output, "ws_120_4_0_*.wav").Single();
        using (var reader = new WaveFileReader(generated))
            Assert.Equal(4 * 4 * 22050, reader.SampleCount);

        // The track was written at gain 0.1, so normalizing must raise its peak to full scale.
        host.Run("tap paletteList[0]/Normalize");
        using var normalized = new WaveFileReader(Path.Combine(output, "001_1_nrm.wav"));
        // SampleCount counts frames, so the buffer is doubled for the two channels. The loudest
        // absolute sample must be 1.0 to three places.
        var samples = new float[normalized.SampleCount * 2];
        normalized.ToSampleProvider().Read(samples, 0, samples.Length);
        Assert.Equal(1.0, samples.Max(Math.Abs), 3);
    }
}
