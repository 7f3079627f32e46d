using NAudio.Midi;
using RC600_Editor.RCDrummer.Classes;
using RC600Editor.MidiOutput;

namespace RC600_Editor.Classes;

/// <summary>
/// Plays rhythm MIDI on the selected output device: a stream's events at its tempo, looped until
/// StopMidi, with the play position reported to PlayHeadReceiver. Notes go out on MidiChannel, the
/// other channel messages on ControlChannel.
/// </summary>
public static class MidiHelper
{
    private static readonly object _sync = new();
    private static MidiOutputDevice? _output;
    private static CancellationTokenSource? _playback;

    public static Exception? LastException { get; set; }
    public static int MidiChannel { get; set; } = RcRhythmTrack.MidiNoteChannel;
    public static int ControlChannel { get; set; } = RcRhythmTrack.MidiCtlChannel;

    /// <summary>The tempo of a stream that sets none, and the clock of PlayNoteAsync.</summary>
    public static double Bpm { get; set; } = 120;

    public static IPlayHeadReceiver? PlayHeadReceiver { get; set; }

    /// <summary>Opens the output with this id; false, with LastException, when it cannot be opened.</summary>
    public static bool SetRhythmMidiDevice(int deviceId)
    {
        try
        {
            StopMidi();
            _output = MidiOutputDevice.Open(deviceId);
            return true;
        }
        catch (Exception ex)
        {
            LastException = ex;
            return false;
        }
    }

    /// <summary>The output device plays no sound fonts, so a track's choice of one changes nothing here.</summary>
    public static Task OnTrackSoundFontChangedAsync(RcRhythmTrack? track) => Task.CompletedTask;

    /// <summary>Plays the whole track, its parts one after another, until StopMidi.</summary>
    public static async Task PlayRhythmAsync(RcRhythmTrack track)
    {
        track.CommitPartEdits();
        using var stream = RcMidiFileGenerator.GenerateTrackMidiStream(track.TrackParts);
        Bpm = track.Tempo;
        // A part's play head counts within that part, so a whole-track run reports to none.
        PlayHeadReceiver = null;
        await PlayMidiFileAsync(stream);
    }

    public static void StopMidi()
    {
        lock (_sync)
        {
            _playback?.Cancel();
            _playback = null;
        }
        // All Notes Off, for a note cut short.
        _output?.Send(0xB0 | (MidiChannel - 1) | 123 << 8);
    }

    /// <summary>Plays the stream in a loop until StopMidi or the next stream.</summary>
    public static async Task PlayMidiFileAsync(MemoryStream midiStream)
    {
        var output = _output ?? throw new InvalidOperationException("No MIDI output device selected.");
        var midiFile = new MidiFile(midiStream, false);
        var events = midiFile.Events.SelectMany(track => track).OrderBy(e => e.AbsoluteTime).ToList();
        if (events.Count == 0 || events[^1].AbsoluteTime == 0) return;

        // Each event's time in ms from the start, following the stream's tempo changes.
        var times = new double[events.Count];
        var msPerTick = new double[events.Count];
        double rate = 60000.0 / Bpm / midiFile.DeltaTicksPerQuarterNote, time = 0;
        for (int i = 0; i < events.Count; i++)
        {
            time += (events[i].AbsoluteTime - (i > 0 ? events[i - 1].AbsoluteTime : 0)) * rate;
            if (events[i] is TempoEvent tempo) rate = tempo.MicrosecondsPerQuarterNote / 1000.0 / midiFile.DeltaTicksPerQuarterNote;
            (times[i], msPerTick[i]) = (time, rate);
        }

        var playback = new CancellationTokenSource();
        lock (_sync)
        {
            _playback?.Cancel();
            _playback = playback;
        }
        await Task.Run(async () =>
        {
            using var clock = new HighResolutionTimer();
            double loopStart = clock.GetCurrentTimeMs();
            while (!playback.IsCancellationRequested)
            {
                PlayHeadReceiver?.OnPlayHeadUpdate(-1);
                for (int next = 0; next < events.Count && !playback.IsCancellationRequested;)
                {
                    double now = clock.GetCurrentTimeMs() - loopStart;
                    for (; next < events.Count && times[next] <= now && !playback.IsCancellationRequested; next++)
                        Send(output, events[next]);
                    int last = Math.Max(next - 1, 0);
                    PlayHeadReceiver?.OnPlayHeadUpdate(events[last].AbsoluteTime + (long)(Math.Max(0, now - times[last]) / msPerTick[last]));
                    if (next < events.Count)
                        await clock.DelayUntilAsync(loopStart + Math.Min(times[next], now + 16), clock.GetCurrentTimeMs());
                }
                // The next pass starts when this one's last event was due, so passes do not drift.
                loopStart += times[^1];
            }
        });
    }

    /// <summary>Sounds one note for its duration at Bpm.</summary>
    public static async Task PlayNoteAsync(RcMidiNote note)
    {
        var output = _output;
        if (output == null) return;
        int channel = MidiChannel - 1;
        output.Send(0x90 | channel | note.Note << 8 | note.Velocity << 16);
        await Task.Delay(TimeSpan.FromMilliseconds(note.Duration * 60000.0 / Bpm / RcRhythmEditor.rhythmFileTicksPerBeat));
        output.Send(0x80 | channel | note.Note << 8);
    }

    private static void Send(MidiOutputDevice output, MidiEvent midiEvent)
    {
        // Meta and system events (0xF0 and up) belong to the file, not to the device.
        if ((int)midiEvent.CommandCode >= 0xF0) return;
        int channel = midiEvent is NoteEvent ? MidiChannel : ControlChannel;
        output.Send(midiEvent.GetAsShortMessage() & ~0x0F | (channel - 1));
    }
}
