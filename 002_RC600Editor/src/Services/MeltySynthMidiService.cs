/*
 * Turns rhythm tracks into MIDI and plays them through a MeltySynth synthesizer, whose audio an
 * AVAudioEngine source node pulls on the audio thread. Initialization loads a SoundFont from an
 * embedded resource, an app-package asset or a file path, builds the synthesizer, and attaches a
 * fresh source node to the engine. If the engine isn't running, it also starts the engine under a
 * playback audio session. PlayRhythmAsync initializes on demand, swaps the SoundFont when the
 * track names another one, converts the track to a MIDI file and hands it to PlayMidiFileAsync.
 * That method loops the note events on a stopwatch clock until MidiHelper's static stop field
 * turns true, while a side task reports a latency-compensated playhead. Cleanup tears down the
 * engine and synthesizer after a failed initialization and on ReloadAsync and Dispose.
 */
using System.Collections.Concurrent;
using Microsoft.Maui.Storage;
using System.Reflection;
using RC600_Editor.Classes;
using AVFoundation;
using AudioToolbox;
using System.Runtime.InteropServices;
using Foundation;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System;
using MeltySynth;
using RC600_Editor.RCSong.Classes;
using RC600_Editor.RCDrummer.Classes;
using NAudio.Midi;



namespace RC600_Editor.Services
{
    /// <summary>
    /// Plays rhythm tracks through a MeltySynth synthesizer that feeds an AVAudioEngine source
    /// node. Every synthesizer call, the render callback's included, holds _synthLock.
    /// </summary>
    public class MeltySynthMidiService : IDisposable
    {
        /// <summary>
        /// Replaced under _synthLock on each successful initialization and set to null by Cleanup,
        /// so callers check it for null before use.
        /// </summary>
        private Synthesizer? _synthesizer;
        private AVAudioEngine? _engine;
        private AVAudioSourceNode? _sourceNode;
        private AVAudioFormat? _format;
        /// <summary>
        /// Scratch buffers for one render callback, grown by EnsureBuffers and reused so the audio
        /// thread allocates only when the frame count rises.
        /// </summary>
        private float[]? _leftBuffer;
        private float[]? _rightBuffer;
        private bool _isDisposed = false;
        private bool _isInitialized = false;
        /// <summary>
        /// Name, source and bytes of the loaded SoundFont, recorded only after a successful
        /// initialization, so EnsureSoundFontAsync can skip reloads.
        /// </summary>
        private string _currentSoundFontName = "default";
        private string _currentSoundFontSource = "resources";
        private byte[]? _currentSoundFontBytes;
        private readonly object _synthLock = new object();

        /// <summary>
        /// In this class these two values feed only the playhead latency estimate; they are not
        /// passed to the audio engine.
        /// </summary>
        public int OutputLatencyMs { get; set; } = 50;
        public int OutputBuffers { get; set; } = 2;
        /// <summary>
        /// A value of 0 means "derive it"; a positive value set by a caller is kept as is.
        /// </summary>
        public int PlayheadLatencyCompensationMs { get; set; } = 0;

        /// <summary>
        /// Derives the compensation once, as latency times (buffers − 1) with a floor of one
        /// buffer. Example: 50 ms with 2 buffers gives 50 ms, 3 buffers give 100 ms, and 1 buffer
        /// still gives 50 ms.
        /// </summary>
        private void EnsurePlayheadLatencyCompensation()
        {
            if (PlayheadLatencyCompensationMs > 0) return;
            int buffers = Math.Max(1, OutputBuffers);
            PlayheadLatencyCompensationMs = OutputLatencyMs * Math.Max(1, buffers - 1);
        }

        public bool IsInitialized => _isInitialized;
        public Exception? LastException { get; private set; }

        public async Task<bool> InitializeAsync()
        {
            // A null result from the loader reaches the next call, which records a
            // FileNotFoundException and returns false.
            var soundFontData = await LoadSoundFontFromResourcesAsync().ConfigureAwait(false);
            // pass data off to background thread to initialize
            return await InitializeWithSoundFontBytesAsync(soundFontData, "default", "resources").ConfigureAwait(false);
        }
 
        /// <summary>
        /// Decides whether the track's SoundFont differs from the loaded one, and reinitializes
        /// only then. Every failure path returns and leaves the current synthesizer playing.
        /// </summary>
        private async Task EnsureSoundFontAsync(RcRhythmTrack rhythmTrack)
        {
            try
            {
                if (rhythmTrack is null) return;

                string requestedName = rhythmTrack.SoundFont ?? "default";
                if (string.IsNullOrWhiteSpace(requestedName)) requestedName = "default";

                string sourceDescriptor = "resources";
                byte[]? newBytes = null;

                // The default font is reloaded only when another font is currently loaded.
                if (requestedName.Equals("default", StringComparison.OrdinalIgnoreCase))
                {
                    // Avoid reloading if we already have default loaded via resources
                    if (_currentSoundFontName != "default")
                    {
                        newBytes = await LoadSoundFontFromResourcesAsync();
                    }
                }
                else if (rhythmTrack.SoundFontLocations is not null &&
                         rhythmTrack.SoundFontLocations.TryGetValue(requestedName, out var location))
                {
                    // A real path loads that file; an empty location or "resources" falls through
                    // to the resource loader.
                    if (!string.IsNullOrWhiteSpace(location) &&
                        !location.Equals("resources", StringComparison.OrdinalIgnoreCase))
                    {
                        sourceDescriptor = location;

                        // A missing file keeps the current SoundFont instead of failing playback.
                        if (!System.IO.File.Exists(location))
                        {
                            return;
                        }

                        try
                        {
                            newBytes = await System.IO.File.ReadAllBytesAsync(location);
                        }
                        catch (Exception ioEx)
                        {
                            return;
                        }
                    }
                    else
                    {
                        // Resource-based soundfont – only reload if something actually changed
                        if (_currentSoundFontName != requestedName || _currentSoundFontSource != "resources")
                            newBytes = await LoadSoundFontFromResourcesAsync();
                    }
                }
                else
                {
                    // Names with no recorded location leave the current SoundFont unchanged.
                    return;
                }

                if (newBytes is null)
                {
                    return;
                }

                if (newBytes.Length == 0)
                {
                    return;
                }

                // Skip reload if bytes are unchanged
                if (_currentSoundFontBytes is not null && _currentSoundFontBytes.Length == newBytes.Length)
                {
                    bool identical = true;
                    for (int i = 0; i < newBytes.Length; i += 4096)
                    {
                        int span = Math.Min(4096, newBytes.Length - i);
                        if (!new ReadOnlySpan<byte>(_currentSoundFontBytes, i, span)
                                .SequenceEqual(new ReadOnlySpan<byte>(newBytes, i, span)))
                        {
                            identical = false;
                            break;
                        }
                    }
                    if (identical)
                    {
                        return;
                    }
                }

                // reinitialize synth off‑UI
                await InitializeWithSoundFontBytesAsync(newBytes, requestedName, sourceDescriptor, reuseWaveOut: true)
                      .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LastException = ex;
            }
        }

        /// <summary>
        /// Lets callers load a track's SoundFont ahead of playback, so the swap doesn't delay the
        /// first note.
        /// </summary>
        public Task PrepareSoundFontAsync(RcRhythmTrack rhythmTrack) => EnsureSoundFontAsync(rhythmTrack);

        /// <summary>
        /// Parses the SoundFont and builds the synthesizer on a pool thread, outside the lock, so
        /// the render callback is blocked only for the swap itself. The 44100 Hz rate must match
        /// the 44100 Hz format used to connect the node.
        /// </summary>
        private Task<bool> InitializeWithSoundFontBytesAsync(byte[] soundFontData, string logicalName, string sourceDescriptor, bool reuseWaveOut = false)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (soundFontData == null || soundFontData.Length == 0)
                    {
                        LastException = new FileNotFoundException("SoundFont data is null or empty");
                        return false;
                    }

                    using var ms = new MemoryStream(soundFontData);
                    var soundFont = new SoundFont(ms);
                    var synth = new Synthesizer(soundFont, 44100);

                    lock (_synthLock)
                    {
                        _synthesizer = synth;
                        // Ensure engine exists
                        if (_engine == null)
                        {
                            // The engine is created once and reused across SoundFont swaps until
                            // Cleanup disposes it.
                            _engine = new AVAudioEngine();
                        }

                        // Setup audio routing if not already done
                        if (_format == null) _format = new AVAudioFormat(44100, 2);

                        // Dispose and recreate source node to ensure clean state
                        if (_sourceNode is not null)
                        {
                            // Detach errors are ignored so the old node is still disposed and
                            // replaced.
                            try { _engine.DetachNode(_sourceNode); } catch { }
                            _sourceNode.Dispose();
                            _sourceNode = null;
                        }

                        // Source Node
                        AVAudioSourceNodeRenderHandler renderHandler = (ref bool isSilence, ref AudioTimeStamp ts, uint frameCount, ref AudioBuffers buffers) =>
                        {
                            try
                            {
                                int frames = (int)frameCount;
                                // Buffers only grow, so a smaller frame count reuses the larger
                                // arrays and renders into their first frames.
                                EnsureBuffers(frames);
                                var localSynth = _synthesizer; // Capture reference
                                lock (_synthLock)
                                {
                                    localSynth?.Render(_leftBuffer!.AsSpan(0, frames), _rightBuffer!.AsSpan(0, frames));
                                }

                                // Non-interleaved stereo gives one buffer per channel. Example:
                                // 512 frames copy 512 floats each and report 2048 bytes per
                                // buffer.
                                if (buffers.Count >= 2)
                                {
                                    var left = buffers[0];
                                    var right = buffers[1];
                                    int byteSize = frames * sizeof(float);
                                    Marshal.Copy(_leftBuffer!, 0, left.Data, frames);
                                    Marshal.Copy(_rightBuffer!, 0, right.Data, frames);
                                    left.DataByteSize = byteSize;
                                    right.DataByteSize = byteSize;
                                }
                                else if (buffers.Count == 1)
                                {
                                    var buf = buffers[0];
                                    int totalSamples = frames * 2;
                                    var interleaved = ArrayPool<float>.Shared.Rent(totalSamples);
                                    try
                                    {
                                        int i = 0;
                                        for (int n = 0; n < frames; n++)
                                        {
                                            interleaved[i++] = _leftBuffer![n];
                                            interleaved[i++] = _rightBuffer![n];
                                        }
                                        int byteSize = totalSamples * sizeof(float);
                                        Marshal.Copy(interleaved, 0, buf.Data, totalSamples);
                                        buf.DataByteSize = byteSize;
                                    }
                                    finally
                                    {
                                        ArrayPool<float>.Shared.Return(interleaved);
                                    }
                                }

                                isSilence = false;
                                return 0;
                            }
                            catch // Swallow render errors to prevent crash
                            {
                                // Reporting silence on error lets the engine keep pulling instead
                                // of stopping the graph.
                                isSilence = true;
                                return 0;
                            }
                        };

                        _sourceNode = new AVAudioSourceNode(renderHandler);

                        _engine!.AttachNode(_sourceNode);
                        _engine.Connect(_sourceNode, _engine.MainMixerNode, _format!);

                        // The session and engine start happen only on first initialization, or
                        // after Cleanup has stopped everything; later swaps just reconnect a node
                        // to the running engine.
                        if (!_engine.Running)
                        {
                            var session = AVAudioSession.SharedInstance();
                            session.SetCategory(AVAudioSession.CategoryPlayback, out _);
                            session.SetActive(true, out _);

                            _engine.Prepare();
                            // Start failure goes to the catch below, which records the error and
                            // runs Cleanup.
                            _engine.StartAndReturnError(out var error);
                            if (error is not null)
                            {
                                throw new InvalidOperationException("AVAudioEngine failed to start: " + error.LocalizedDescription);
                            }
                        }

                        // Recorded only here, after everything succeeded, so EnsureSoundFontAsync
                        // compares against what is actually loaded.
                        _currentSoundFontName = logicalName;
                        _currentSoundFontSource = sourceDescriptor;
                        _currentSoundFontBytes = soundFontData;
                        _isInitialized = true;

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LastException = ex;
                    // Cleanup discards the engine and synthesizer, so a failed swap leaves the
                    // service uninitialized, and the next PlayRhythmAsync starts over with the
                    // default font.
                    Cleanup();
                    return false;
                }
            });
        }

        /// <summary>
        /// Not locked; it is called only from the render callback, before the render lock is taken.
        /// </summary>
        private void EnsureBuffers(int frames)
        {
            if (_leftBuffer == null || _leftBuffer.Length < frames) _leftBuffer = new float[frames];
            if (_rightBuffer == null || _rightBuffer.Length < frames) _rightBuffer = new float[frames];
        }

        /// <summary>
        /// Full teardown, then a fresh default-font initialization, which also recreates the engine
        /// and audio session.
        /// </summary>
        public async Task<bool> ReloadAsync()
        {
            Cleanup();
            return await InitializeAsync();
        }

        /// <summary>
        /// Tries the embedded resource names in the listed order, then the app-package asset
        /// "default.sf2". It returns the whole file as bytes, or null on any failure.
        /// </summary>
        private async Task<byte[]?> LoadSoundFontFromResourcesAsync()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = "RC600_Editor.default.sf2";
                var resourceNames = assembly.GetManifestResourceNames();
                var possibleNames = new[] {
                    "RC600_Editor.Resources.Raw.default.sf2",
                    "RC600_Editor.default.sf2",
                     "default.sf2"
                };
                System.IO.Stream? foundStream = null;
                foreach (var name in possibleNames)
                {
                    if (resourceNames.Contains(name))
                    {
                        resourceName = name;
                        foundStream = assembly.GetManifestResourceStream(resourceName);
                        break;
                    }
                }
                 
                // No embedded name matched, so the file is read from the app package instead.
                if (foundStream == null)
                {
                    try 
                    {
                        using var assetStream = await FileSystem.OpenAppPackageFileAsync("default.sf2").ConfigureAwait(false);
                        using var ms = new MemoryStream();
                        await assetStream.CopyToAsync(ms).ConfigureAwait(false);
                        return ms.ToArray();
                    }
                    catch (Exception aex)
                    {
                        return null;
                    }
 
                }
                 
                using (foundStream)
                {
                    using var memoryStream = new MemoryStream();
                    await foundStream.CopyToAsync(memoryStream).ConfigureAwait(false);
                    return memoryStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                return null;
            }
           
        } 
        
        
 
        /// <summary>
        /// Order matters: initialize first, so the SoundFont check has an engine to reuse, then
        /// swap fonts, then play. The returned task completes only when the playback loop ends.
        /// </summary>
        public async Task PlayRhythmAsync(RcRhythmTrack rhythmTrack)
        {
            if (!_isInitialized)
            {
                var ok = await InitializeAsync();
                if (!ok) { return; }
            }

            if (rhythmTrack is null)
            {
                return;
            }
            await EnsureSoundFontAsync(rhythmTrack);

            try
            {
                using var midiStream = rhythmTrack.ConvertToMidiStream(0);
                // An empty conversion result means nothing to play, so it returns without touching
                // the stop flag or playhead.
                if (midiStream is null || midiStream.Length == 0)
                {
                    return;
                }
                 
                // Parse MIDI and play using advanced looping
                midiStream.Position = 0;
                // false turns off NAudio's strict checking, so files with minor structural issues
                // still load.
                var midiFile = new NAudio.Midi.MidiFile(midiStream, false);
                var trackCount = midiFile.Events?.Count() ?? 0;
                 
                await PlayMidiFileAsync(midiFile);
            }
            catch (Exception ex)
            {
                LastException = ex;
                 
            }
        }

        /// <summary>
        /// Plays the file in a loop until MidiHelper's static stop field reads true. Scheduling is
        /// wall-clock based: the tick due now is computed from the stopwatch, and every event at or
        /// before it is dispatched.
        /// </summary>
        public async Task PlayMidiFileAsync(NAudio.Midi.MidiFile midiFile)
        {
            EnsurePlayheadLatencyCompensation();

            // Default microseconds per quarter note (tempo)
            int microsecondsPerQuarterNote = 500000; // 120 BPM

            // Ticks per quarter note of source file
            int ticksPerQuarter = midiFile.DeltaTicksPerQuarterNote;

            // Prepare a flattened, absolute-time events list
            var allEvents = new List<(long AbsTime, NAudio.Midi.MidiEvent Ev)>();
            // Each track's delta times are summed into absolute ticks, so events from all tracks
            // can be merged onto one timeline.
            foreach (var track in midiFile.Events)
            {
                long abs = 0;
                foreach (var e in track)
                {
                    abs += e.DeltaTime;
                    allEvents.Add((abs, e));
                    // A single tempo governs the whole file: the last TempoEvent met, in track
                    // order, wins.
                    if (e is NAudio.Midi.TempoEvent te)
                        microsecondsPerQuarterNote = te.MicrosecondsPerQuarterNote;
                }
            }
            allEvents.Sort((a, b) => a.AbsTime.CompareTo(b.AbsTime));
            // NoteOnEvent derives from NoteEvent, so this keeps both note-on and note-off events
            // and drops meta, control and program events.
            var playEvents = allEvents.Where(e => e.Ev is NAudio.Midi.NoteOnEvent || e.Ev is NAudio.Midi.NoteEvent).ToList();

            if (playEvents.Count == 0)
            {
                 
                return;
            }

            // Compute milliseconds per tick for current tempo
            //    (microsecondsPerQuarterNote) / 1,000,000 gives seconds per quarter- ms per tick = (microsecondsPerQuarterNote / (ticksPerQuarter * 1000))
            var msPerTick = microsecondsPerQuarterNote / (1000.0 * ticksPerQuarter);

            // Determine loop length from the file (max absolute time)
            var loopLengthTicks = allEvents.Max(e => e.AbsTime);

            // Prepare playhead looping state
            var stopField = typeof(MidiHelper).GetField("stop", BindingFlags.Static | BindingFlags.NonPublic);
            var playHeadReceiverProperty = typeof(MidiHelper).GetProperty("PlayHeadReceiver", BindingFlags.Public | BindingFlags.Static);

            var sw = Stopwatch.StartNew();
            long loopStartMs = 0;
            int idx = 0;

            // The receiver and its method are resolved once; a receiver set later is not picked up
            // during this playback.
            var playHeadReceiver = playHeadReceiverProperty?.GetValue(null);
            var onPlayHeadUpdate = playHeadReceiver?.GetType().GetMethod("OnPlayHeadUpdate");

            // Reports the playhead about every 16 ms, on its own task, so UI updates never delay
            // note dispatch.
            async Task LookaheadLoopAsync()
            {
                try
                {
                    while (stopField != null && !(stopField.GetValue(null) is bool b && b))
                    {
                        var nowMs = sw.ElapsedMilliseconds;
                        var elapsedMs = nowMs - loopStartMs;
                        // Example: a 1920-tick loop at 1.0417 ms/tick lasts 2000 ms. At 2100 ms
                        // elapsed, 2016 ticks mod 1920 = 96, and a 50 ms compensation (48 ticks)
                        // reports tick 48. At 30 ms elapsed, 28 − 48 clamps to 0.
                        var loopTick = loopLengthTicks > 0 ? (long)(elapsedMs / msPerTick) % loopLengthTicks : 0;
                        // Compensate for audio output latency so playhead reflects what the user HEARS.
                        // Clamp floor at 0 (don't wrap negative to the loop end) to stop the playhead
                        // from flashing to end-of-loop at what used to be "MIDI position 0".
                        long latencyTicksOffset = (long)(PlayheadLatencyCompensationMs / msPerTick);
                        long compensatedTick = loopTick - latencyTicksOffset;
                        long renderTick = loopLengthTicks > 0
                            ? (compensatedTick < 0 ? 0 : compensatedTick % loopLengthTicks)
                            : 0;
                        _ = onPlayHeadUpdate?.Invoke(playHeadReceiver, new object[] { renderTick });
                        await Task.Delay(16).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                    // Playhead updates are best effort
                }
            }

            // Fire-and-forget; it ends on its own when the stop field turns true.
            _ = Task.Run(LookaheadLoopAsync);

            // Playback loop: loops seamlessly back to start until stopped
            while (stopField != null && !(stopField.GetValue(null) is bool stop && stop))
            {
                // Signal the start of a loop pass to the playhead receiver
                if (idx == 0)
                    _ = onPlayHeadUpdate?.Invoke(playHeadReceiver, new object[] { -1 });

                var currentMs = sw.ElapsedMilliseconds;
                var elapsedMs = currentMs - loopStartMs;
                var currentTick = (long)(elapsedMs / msPerTick);

                // Catches up on every event now due, so a late wake-up still plays the notes in
                // order.
                while (idx < playEvents.Count && playEvents[idx].AbsTime <= currentTick)
                {
                    ProcessMidiEvent(playEvents[idx].Ev);
                    idx++;
                }

                // All events of this pass are sent; it waits out the rest of the loop length
                // before restarting.
                if (idx >= playEvents.Count)
                {
                    // The next pass starts at the loop end, which is the file's last event, so
                    // the whole pattern length is kept.
                    var loopEndMs = loopStartMs + (long)(loopLengthTicks * msPerTick);
                    var untilEndMs = loopEndMs - sw.ElapsedMilliseconds;
                    if (untilEndMs > 0)
                    {
                        // Waits are capped at 50 ms so the stop field is rechecked at least that
                        // often.
                        await Task.Delay((int)Math.Min(untilEndMs, 50)).ConfigureAwait(false);
                        continue;
                    }
                    // The next pass starts at the computed end, not at the current time, so timing
                    // errors don't build up across passes.
                    loopStartMs = loopEndMs;
                    idx = 0;
                    continue;
                }

                var nextTick = playEvents[idx].AbsTime;
                var nextTargetMs = loopStartMs + (long)(nextTick * msPerTick);
                var waitForMs = nextTargetMs - sw.ElapsedMilliseconds;

                // Long waits sleep in capped steps; waits of 2 ms or less only yield, to hit the
                // event time more closely than Task.Delay can.
                if (waitForMs > 2)
                    await Task.Delay((int)Math.Min(waitForMs, 50)).ConfigureAwait(false);
                else
                    await Task.Yield();
            }
        }

        /// <summary>
        /// Translates one NAudio event into synthesizer calls under the lock. Only channel values
        /// 0–15 reach the synthesizer, and other event types are ignored.
        /// </summary>
        private void ProcessMidiEvent(NAudio.Midi.MidiEvent midiEvent)
        {
            if (_synthesizer is null) return;

            try
            {
                lock (_synthLock)
                {
                    switch (midiEvent)
                    {
                        // This case must stay above the NoteEvent case, because a NoteOnEvent is
                        // also a NoteEvent and would otherwise never reach it.
                        case NAudio.Midi.NoteOnEvent noteOnEvent:
                            // CRITICAL - NoteOnEvent with velocity 0 IS a NoteOff event at the MIDI protocol level
                            if (noteOnEvent.Velocity > 0)
                            {
                                if (noteOnEvent.Channel >= 0 && noteOnEvent.Channel < 16)
                                    _synthesizer.NoteOn(noteOnEvent.Channel, noteOnEvent.NoteNumber, noteOnEvent.Velocity);
                            }
                            else
                            {
                                // MIDI protocol: NoteOn with velocity 0 = NoteOff
                                if (noteOnEvent.Channel >= 0 && noteOnEvent.Channel < 16)
                                    _synthesizer.NoteOff(noteOnEvent.Channel, noteOnEvent.NoteNumber);
                            }
                            break;

                        // Only note-off command codes act here; other plain NoteEvents are
                        // dropped.
                        case NAudio.Midi.NoteEvent noteEvent:
                            // Some MIDI files use NoteEvent instead of NoteOnEvent/NoteOffEvent
                            if (midiEvent.CommandCode == MidiCommandCode.NoteOff)
                            {
                                if (noteEvent.Channel >= 0 && noteEvent.Channel < 16)
                                    _synthesizer.NoteOff(noteEvent.Channel, noteEvent.NoteNumber);
                            }
                            break;

                        case NAudio.Midi.ControlChangeEvent controlChange:
                            // 0xB0 is the control-change status; controller and value pass through
                            // unchanged.
                            if (controlChange.Channel >= 0 && controlChange.Channel < 16)
                                _synthesizer.ProcessMidiMessage(controlChange.Channel, 0xB0,
                                    (int)controlChange.Controller, controlChange.ControllerValue);
                            break;

                        case NAudio.Midi.PatchChangeEvent patchChange:
                            // 0xC0 is the program-change status; its second data byte is unused,
                            // hence 0.
                            if (patchChange.Channel >= 0 && patchChange.Channel < 16)
                                _synthesizer.ProcessMidiMessage(patchChange.Channel, 0xC0,
                                    patchChange.Patch, 0);
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore MIDI event processing errors to avoid spam
            }
        }

        /// <summary>
        /// Direct note control for callers; the channel isn't range-checked here, unlike in
        /// ProcessMidiEvent.
        /// </summary>
        public void NoteOn(int channel, int note, int velocity)
        {
            if (_synthesizer is null) return;
            lock (_synthLock)
            {
                _synthesizer.NoteOn(channel, note, velocity);
            }
        }

        public void NoteOff(int channel, int note)
        {
            if (_synthesizer is null) return;
            lock (_synthLock)
            {
                _synthesizer.NoteOff(channel, note);
            }
        }

        /// <summary>
        /// Sends controller 123 (All Notes Off) on all 16 channels, so notes enter release instead
        /// of cutting out. It doesn't end the PlayMidiFileAsync loop, which is stopped only by the
        /// stop field.
        /// </summary>
        public void StopAllNotes()
        {
            if (!_isInitialized || _synthesizer is null) return;

            try
            {
                lock (_synthLock)
                {
                    // Send All Notes Off (0x7B) on all channels
                    for (int channel = 0; channel < 16; channel++)
                    {
                        _synthesizer.ProcessMidiMessage(channel, 0xB0, 123, 0); // All Notes Off
                    }
                }
            }
            catch (Exception)
            {
                // Ignore cleanup errors
            }
        }

        /// <summary>
        /// Stops and disposes the engine and source node, then drops the synthesizer. A later
        /// initialization rebuilds everything, including the audio session setup.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                try
                {
                    if (_engine is not null)
                    {
                        _engine.Stop();

                        if (_sourceNode is not null)
                        {
                            try { _engine.DetachNode(_sourceNode); } catch { }
                            _sourceNode.Dispose();
                            _sourceNode = null;
                        }

                        _engine.Dispose();
                        _engine = null;
                    }
                }
                catch (Exception)
                {
                    // Ignore cleanup errors
                }

                _synthesizer = null;
                _isInitialized = false;
            }
            catch (Exception)
            {
                // Safe cleanup - don't throw
            }
        }

        /// <summary>
        /// Guarded so a repeated Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                Cleanup();
                _isDisposed = true;
            }
        }
    } // End of MeltySynthMidiService class
} // End of namespace RC600_Editor.Services
