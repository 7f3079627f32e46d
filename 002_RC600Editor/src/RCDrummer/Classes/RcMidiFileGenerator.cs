using NAudio.Midi;
using RC600_Editor.Services;
using System.Text;

namespace RC600_Editor.RCDrummer.Classes
{
    /// <summary>
    /// Converts between standard MIDI files and rhythm tracks. Every writer here emits big-endian
    /// MIDI structures with 96 ticks per quarter note, which is the value WriteMidiHeader puts in
    /// the header.
    /// </summary>
    public class RcMidiFileGenerator
    {
        public static int MidiChannel { get; set; } = 10;

        /// <summary>
        /// The denominator must be 4 or a multiple of 4. A denominator of 2 or 1 makes denominator
        /// / 4 zero and throws DivideByZeroException. Example: 6/8 at 96 tpqn gives 96 / 2 = 48
        /// ticks per beat, and 6 * 48 = 288 ticks per bar.
        /// </summary>
        public static int CalculateTicksPerBar(int numerator,
                                               int denominator, int tpqn = 96)
        {
            int ticksPerBeat = tpqn / (denominator / 4); // Ticks per beat adjusted for time signature
            int ticksPerBar = numerator * ticksPerBeat;  // Total ticks per bar
            return ticksPerBar;
        }

        /// <summary>
        /// The header is always format 1 with a fixed 96-tick division. Every track written
        /// afterwards has to use that same tick base.
        /// </summary>
        public static void WriteMidiHeader(BinaryWriter writer, int numberOfTracks)
        {
            writer.Write(new byte[] { (byte)'M', (byte)'T', (byte)'h', (byte)'d' });
            writer.Write(new byte[] { 0x00, 0x00, 0x00, 0x06 });                   // Header length
            writer.Write(new byte[] { 0x00, 0x01 });                               // Format type 1
            writer.Write((byte)((numberOfTracks >> 8) & 0xFF));                    // Number of tracks (high byte)
            writer.Write((byte)(numberOfTracks & 0xFF));                           // Number of tracks (low byte)
            writer.Write(new byte[] { 0x00, 0x60 });                               // Time division (96 ticks per quarter note)
        }

        /// <summary>
        /// Builds a complete rhythm track (header plus packed notes) from a MIDI file. It throws
        /// when no note-on with a velocity above zero is found on any channel.
        /// </summary>
        public static RcRhythmTrack ImportMidiTrack(string fileName)
        {
            MidiFile midiFile = new MidiFile(fileName, false);

            int rhythmFileTicksPerBeat = RcRhythmEditor.rhythmFileTicksPerBeat;
            int midifileTicksPerBeat = midiFile.DeltaTicksPerQuarterNote;
            // Converts MIDI ticks to rhythm-file ticks. Example: with 480 MIDI ticks per quarter
            // and 96 rhythm ticks per beat, the ratio is 5, so MIDI tick 960 maps to 192.
            double ratio = (double)midifileTicksPerBeat / rhythmFileTicksPerBeat;

            // 1) Extract tempo
            // MIDI files can contain multiple tempo changes, but for simplicity use the first one
            // If no tempo is specified, default to 120 BPM
            TempoEvent tempoEvent = midiFile.Events.SelectMany(t => t).OfType<TempoEvent>().FirstOrDefault();
            // NAudio's TempoEvent.Tempo is a double BPM. The cast truncates, so 119.9 BPM is
            // stored as 119.
            int tempo = (int)(tempoEvent?.Tempo ?? 120);

            // 2) Extract time signature
            TimeSignatureEvent timeSigEvent = midiFile.Events.SelectMany(t => t).OfType<TimeSignatureEvent>().FirstOrDefault();
            int timeSigNumerator = timeSigEvent?.Numerator ?? 4;
            // The time signature event stores the denominator as a power of two. The default
            // exponent 2 gives 4.
            int timeSigDenominator = (int)Math.Pow(2, timeSigEvent?.Denominator ?? 2);
            // This uses the rhythm-file beat size directly, so the denominator does not affect bar
            // length here. That differs from CalculateTicksPerBar on export.
            int ticksPerBar = rhythmFileTicksPerBeat * timeSigNumerator;
            int durationClipNoteOff = 4;

            // 3) import notes
            List<RcMidiNote> notes = new();

            foreach (var track in midiFile.Events)
            {
                foreach (var midiEvent in track)
                {
                    // NAudio numbers channels from 1, so channel 10 here is the standard drum
                    // channel. Note-ons with velocity 0 are note-offs and are skipped.
                    if (midiEvent is NoteOnEvent noteOn && noteOn.Channel == 10 && noteOn.NoteNumber > 0 && noteOn.Velocity > 0)
                    {
                        long playPosition = (long)(noteOn.AbsoluteTime / ratio);

                        // Determine note duration
                        int durationTicks = noteOn.OffEvent != null ? noteOn.NoteLength : durationClipNoteOff;
                        // The duration is clamped to at least 4 rhythm ticks. This is temporary,
                        // because the loop after sorting overwrites every duration.
                        int durationClip = (int)Math.Max(durationTicks / ratio, durationClipNoteOff);

                        // Create RcMidiNote with placeholders for bar/beat/beatTicks
                        notes.Add(new RcMidiNote(
                            (byte)noteOn.NoteNumber,
                            (byte)noteOn.Velocity,
                            durationClip,
                            playPosition,
                            1, 1, 0)); // Placeholder barNumber, beatNumber, beatTicks
                    }
                }
            }

            // try any other channel if no notes were found
            if (notes.Count == 0)
            {
                CommonObjectService.LogWarning("Midi file does not contain any notes on Channel 10...attempting to load non-channel10 notes");
                foreach (var track in midiFile.Events)
                {
                    // Only the first track that yields any notes is used in this fallback, so
                    // notes from different instruments' tracks are not mixed.
                    if (notes.Count > 0)
                        break;

                    foreach (var midiEvent in track)
                    {
                        if (midiEvent is NoteOnEvent noteOn && noteOn.NoteNumber > 0 && noteOn.Velocity > 0)
                        {
                            long playPosition = (long)(noteOn.AbsoluteTime / ratio);

                            // Determine note duration
                            int durationTicks = noteOn.OffEvent != null ? noteOn.NoteLength : durationClipNoteOff;
                            int durationClip = (int)(durationTicks / ratio);

                            // Create RcMidiNote with placeholders for bar/beat/beatTicks
                            notes.Add(new RcMidiNote(
                                (byte)noteOn.NoteNumber,
                                (byte)noteOn.Velocity,
                                durationClip,
                                playPosition,
                                1, 1, 0)); // Placeholder barNumber, beatNumber, beatTicks
                        }
                    }
                }
            }

            if (notes.Count == 0)
                throw new Exception("No valid notes found in MIDI file.");

            // order them by time
            notes = notes.OrderBy(n => n.PlayPosition).ThenBy(n => n.Note).ToList();

            // Adjust note durations based on the next note's position
            for (int noteIndex = 0; noteIndex < notes.Count - 1; noteIndex++)
                notes[noteIndex].Duration = (int)(notes[noteIndex + 1].PlayPosition - notes[noteIndex].PlayPosition);

            // duration of last note
            notes[^1].Duration = rhythmFileTicksPerBeat * 4;

            // total track length for post processing
            var trackLength = notes[^1].PlayPosition + notes[^1].Duration;
            int barCount = (int)Math.Ceiling((double)trackLength / ticksPerBar);

            // count distinct notes in clip
            int distinctNotes = notes
                .Where(n => n.PlayPosition < ticksPerBar)
                .Select(n => n.Note)
                .Distinct()
                .Count();

            // variations enabled if perc track is < 3 notes
            int enableVariations = distinctNotes < 3 ? 1 : 0;

            // trim of any padded space from notation app
            long maxEnd = notes.Max(n => n.PlayPosition + n.Duration);
            // The floor drops a partial final bar. If everything ends inside the first bar, maxBar
            // is 0, and the intro and main parts then get length 0.
            int maxBar = (int)Math.Floor((double)maxEnd / ticksPerBar);

            // source part loop params
            var partsInfo = new List<(int startBar, int length)>();

            // Variated midi files
            bool isVariation = false;
            // Only files with exactly 10 tracks, where track 1 carries a text event starting with
            // "Vari-A", are treated as per-part variation files. Each track then defines one
            // part's bar range.
            if (midiFile.Tracks == 10)
            {
                string? text = midiFile.Events[1].OfType<TextEvent>().FirstOrDefault()?.Text;
                if (text != null && text.StartsWith("Vari-A", StringComparison.OrdinalIgnoreCase))
                    isVariation = true;
            }

            // Process tracks
            if (isVariation)
            {
                for (int track = 0; track < midiFile.Tracks; track++)
                {
                    var events = midiFile.Events[track];
                    long currentTick = 0;
                    int minTick = int.MaxValue, maxTick = 0;

                    foreach (var midiEvent in events)
                    {
                        // Accumulate total ticks
                        currentTick += (long)(midiEvent.DeltaTime / ratio);

                        // Check for NoteOn events on channel 10
                        if (midiEvent is NoteOnEvent noteOn && noteOn.Velocity > 0 && noteOn.Channel == 10)
                        {
                            minTick = (int)Math.Min(minTick, currentTick);
                            maxTick = (int)Math.Max(maxTick, currentTick);
                        }
                    }

                    // Tracks with no channel-10 note-ons add no part. Later parts then shift down,
                    // and unfilled slots fall back to the defaults (start 0, 1 bar).
                    if (minTick == int.MaxValue || maxTick < minTick)
                        continue;

                    // convert ticks back to bars
                    int startBar = minTick / ticksPerBar;
                    int endBar = maxTick / ticksPerBar;
                    int lengthBars = endBar - startBar + 1;

                    // store as (startBar, lengthBars)
                    partsInfo.Add((startBar, lengthBars));
                }
            }
            else
            {
                // Loopable track
                partsInfo.Add((0, maxBar));                     // intro
                int mainBars = maxBar - enableVariations;       // main+outro bars
                mainBars = Math.Max(mainBars, 1);               // at least 1 bar
                // The default part layout is: intro, then four main/fill pairs, then a one-bar
                // outro starting at the last full bar. That makes 10 entries, which matches the 10
                // header part slots.
                for (int v = 0; v < 4; v++)
                {
                    partsInfo.Add((0, maxBar));                 // main
                    partsInfo.Add((0, 1));                      // fill
                }
                partsInfo.Add((Math.Max(0, maxBar - 1), 1));    // outro
            }

            // Build the track header
            var header = new byte[RcRhythmEditor.rhythmFileTrackHeaderSize];

            // a) name — take the MIDI file’s base name and max 12 chars
            var name = Encoding.ASCII.GetBytes(
                Path.GetFileNameWithoutExtension(fileName));
            // The name is cut to at most 12 ASCII bytes. Non-ASCII characters become '?'.
            Array.Copy(name, 0, header, 0, Math.Min(12, name.Length));

            // b) zero word at offset 16..17
            BitConverter.GetBytes((short)0)
                .CopyTo(header, 16);

            // c) BPM at offset 18..19
            BitConverter.GetBytes((short)tempo)
                .CopyTo(header, 18);

            // d) time‐signature numerator at [20], denominator at [21]
            BitConverter.GetBytes((short)timeSigNumerator)
                .CopyTo(header, 20);
            // Each field is written as an int16, so the denominator's high byte (usually 0) lands
            // at offset 22. That is overwritten when part 0's bytes at 22..23 stay zero. Both
            // writes must happen in this order.
            BitConverter.GetBytes((short)timeSigDenominator)
                .CopyTo(header, 20 + 1);

            // g) 10 parts — each 16 bytes starting at 22
            for (int i = 0; i < 10; i++)
            {
                // Part i occupies header bytes 22 + 16*i to 37 + 16*i. Start is at +2, length at
                // +4, and the flag bytes are at +14 and +15.
                int off = 22 + i * 16;
                // figure out start/length (or defaults)
                int start = (i < partsInfo.Count) ? partsInfo[i].startBar : 0;
                int bars = (i < partsInfo.Count) ? partsInfo[i].length : 1;

                // start & length (each int16)
                BitConverter.GetBytes((short)start)
                            .CopyTo(header, off + 2);
                BitConverter.GetBytes((short)bars)
                            .CopyTo(header, off + 4);

                // flags
                header[off + 14] = (byte)(0xE6);
                header[off + 15] = 0x01;
            }

            // now serialize just the notes corpus
            byte[] midiData = notes
                .SelectMany(n => n.ToByteArray())
                .ToArray();

            // Each note packs to 4 bytes, so the track's MIDI data area limits the note count to
            // rhythmFileTrackMidiDataSize / 4.
            if (midiData.Length > RcRhythmEditor.rhythmFileTrackMidiDataSize)
                throw new Exception("MIDI data exceeds track size limit."); // This should never happen

            // concatenate header+notes
            byte[] fullTrack = new byte[RcRhythmEditor.rhythmFileTrackSize];
            Array.Copy(header, 0, fullTrack, 0, header.Length);
            Array.Copy(midiData, 0, fullTrack, header.Length, midiData.Length);

            // Return track
            RcRhythmTrack rhythmTrack = new RcRhythmTrack(fullTrack);
            return rhythmTrack;
        }

        /// <summary>
        /// Writes one MTrk chunk for a part. The chunk is shifted by offsetBars whole bars plus the
        /// first note's position. The length is patched in afterwards, so the stream must be
        /// seekable.
        /// </summary>
        public static void WriteMidiTrack(BinaryWriter writer, RcRhythmTrackPart trackPart, int offsetBars = 0)
        {
            int ticksPerBar = CalculateTicksPerBar(trackPart.TimeSignatureBeats, trackPart.TimeSignatureBar);
            // Bars are sized with CalculateTicksPerBar, so the part's denominator must be
            // divisible by 4 (see that method).
            long absoluteOffset = offsetBars * ticksPerBar;

            writer.Write(new byte[] { (byte)'M', (byte)'T', (byte)'r', (byte)'k' });   // Track magic string
            long trackPos = writer.BaseStream.Position;
            // This is a placeholder for the chunk length. It is back-filled once End of Track has
            // been written.
            writer.Write(new byte[4]);  // write length of track

            WriteTrackName(writer, trackPart.PartName);

            double tempo = trackPart.PlayTempo > 0 ? trackPart.PlayTempo : trackPart.Tempo;
            WriteTempoEvent(writer, tempo);
            WriteTimeSignatureEvent(writer, trackPart.TimeSignatureBeats, trackPart.TimeSignatureBar);

            // prefer edited notes when present
            List<RcMidiNote> notes = trackPart.EditNotes.Count > 0 ? trackPart.EditNotes : trackPart.Notes;

            // ranged notes are in static notes collection
            if (trackPart.HasRangeSelection)
            {
                // A range selection takes priority over both edited and stored notes.
                notes = trackPart.FetchRange();
            }

            int ticksPerSlot = trackPart.TicksPerSlot;

            // calculate offset of start of this part
            if (notes.Count > 0 && notes[0].PlayPosition > 0)
            {
                // Only the first note's absolute position is carried in. After that, delta times
                // come purely from durations.
                absoluteOffset += notes[0].PlayPosition;
            }

            foreach (var note in notes)
            {
                // Note On Event
                WriteNoteOnEvent(writer, absoluteOffset, (byte)note.Note, (byte)note.Velocity);
                // Each note-off comes Duration ticks after its note-on, and the next note-on
                // follows at delta 0. This is why import sets each duration equal to the gap to
                // the next note: the gaps are what keep the original timing.
                absoluteOffset = 0; // Reset delta time for next note

                // Note Off Event
                WriteNoteOffEvent(writer, note.Duration, (byte)note.Note);
            }

            // End of Track Event
            writer.Write((byte)0);
            writer.Write(new byte[] { 0xFF, 0x2F, 0x00 });
            long endTrackpos = writer.BaseStream.Position;

            // go back to start and write the length of the track
            var writelength = (int)(endTrackpos - trackPos - 4);
            // Seek takes an int offset, so streams past 2 GB cannot be patched.
            writer.Seek((int)trackPos, System.IO.SeekOrigin.Begin);

            // Convert the length to a byte array
            var lengthBytes = BitConverter.GetBytes(writelength);
            // MIDI files are big-endian, so reverse the byte order if necessary
            Array.Reverse(lengthBytes);

            writer.Write(lengthBytes);
            // Moving back to the end lets later tracks append after this one.
            writer.Seek(0, SeekOrigin.End); // move back to end
        }

        public static void WriteProgramChangeEvent(BinaryWriter writer, int deltaTime, int programNumber)
        {
            WriteVariableLengthValue(writer, deltaTime); // Delta time

            writer.Write((byte)(0xC0 | (MidiChannel - 1))); // 0xC0 - Program Change on channel MidiChannel
            writer.Write((byte)programNumber); // Program number
        }

        public static void WriteTempoEvent(BinaryWriter writer, double bpm)
        {
            // Example: 120 BPM gives 500000 µs per quarter note. Only the low 3 bytes are written,
            // so values of 2^24 or more (below about 3.6 BPM) lose their top byte. A bpm of 0
            // gives infinity and the cast result is undefined.
            int microsecondsPerQuarterNote = (int)(60000000 / bpm);

            writer.Write((byte)0x00);             // Delta time
            writer.Write((byte)0xFF);             // Meta event
            writer.Write((byte)0x51);             // Set tempo
            writer.Write((byte)0x03);             // Data length
            byte[] tempoBytes = BitConverter.GetBytes(microsecondsPerQuarterNote);
            Array.Reverse(tempoBytes);            // MIDI data bytes are big-endian
            writer.Write(tempoBytes, 1, 3);       // Add the 3 tempo bytes
        }

        public static void WriteTimeSignatureEvent(BinaryWriter writer, int numerator, int denominator)
        {
            // Log2 is truncated, so a denominator that is not a power of two is rounded down. For
            // example, 6 gives 2, which means a quarter note.
            int denominatorLogBase2 = (int)Math.Log2(denominator);  // MIDI denominator is expressed as 2^denominatorLogBase2

            writer.Write((byte)0x00);  // Delta time
            writer.Write((byte)0xFF);  // Meta event
            writer.Write((byte)0x58);  // Time Signature event
            writer.Write((byte)0x04);  // Data length (4 bytes)
            writer.Write((byte)numerator);
            writer.Write((byte)denominatorLogBase2);
            writer.Write((byte)24);    // Metronome ticks per beat
            writer.Write((byte)8);     // Number of 32nd notes in a quarter note
        }

        public static void WriteTrackName(BinaryWriter writer, string trackName)
        {
            writer.Write((byte)0x00); // Delta time
            writer.Write((byte)0xFF); // Meta event
            writer.Write((byte)0x03); // Track name meta type
            byte[] nameBytes = Encoding.ASCII.GetBytes(trackName);
            // The length is a single byte, so a name longer than 255 bytes gets a wrong length
            // byte and the track is corrupted.
            writer.Write((byte)nameBytes.Length); // Length of track name
            writer.Write(nameBytes); // Track name
        }

        public static void WriteNoteOnEvent(BinaryWriter writer, long deltaTime, byte note, byte velocity)
        {
            WriteVariableLengthValue(writer, deltaTime);  // Delta time
            // The status byte is fixed at channel 10 (index 9) and does not use MidiChannel.
            writer.Write((byte)(0x99)); // 0x99 - Note On event for channel 9
            writer.Write(note);         // The MIDI note number
            writer.Write(velocity);     // The note velocity
        }

        public static void WriteNoteOffEvent(BinaryWriter writer, long deltaTime, byte note)
        {
            WriteVariableLengthValue(writer, deltaTime);  // Delta time
            writer.Write((byte)(0x89)); // 0x89 - Note Off event for channel 9
            writer.Write(note);         // The MIDI note number
            writer.Write((byte)0x00);   // Velocity(typically 0 for Note Off)
        }

        // Method to write a variable-length value (used for delta times)
        public static void WriteVariableLengthValue(BinaryWriter writer, long value)
        {
            // The value is cast to int, so deltas above int range are truncated. Values of 2^28
            // and above cannot fit the 4-byte buffer. Negative values write only their low 7 bits.
            var ivalue = (int)value;
            // Start with the first 7 bits of the value
            int buffer = ivalue & 0x7F;

            // While there are more bits (i.e., the value is bigger), encode them
            while ((ivalue >>= 7) > 0)
            {
                // Bytes are built in reverse inside the buffer, and the continuation bit is set on
                // every byte except the first one pushed. Example: 200 becomes buffer 0x8148 and
                // is written as 0x81 0x48.
                buffer <<= 8;
                buffer |= (ivalue & 0x7F) | 0x80; // Set the high bit (to indicate more bytes)
            }

            // Output the encoded value, starting from the buffer
            while (true)
            {
                writer.Write((byte)(buffer & 0xFF));

                if ((buffer & 0x80) > 0)
                    buffer >>= 8;   // If high bit set, shift right by 8 bits for the next byte
                else
                    break;          // No more bytes to process
            }
        }

        public static void GenerateMidiFile(List<RcRhythmTrackPart>? trackParts, string filePath)
        {
            if (trackParts == null || trackParts.Count == 0)
                return;

            using (var writer = new BinaryWriter(File.Open(filePath, FileMode.Create)))
            {
                WriteMidiHeader(writer, trackParts.Count);  // Number of tracks based on part count
                int offset = 0;
                foreach (var part in trackParts)
                {
                    // Selection is cleared first, so WriteMidiTrack exports the whole part and not
                    // a range.
                    part.DeselectBeats();
                    WriteMidiTrack(writer, part, offset);
                    // Each part starts where the previous part's bars end, so the parts play back
                    // to back.
                    offset += part.Bars;
                }
            }
        }

        /// <summary>
        /// Returns null when trackPart is null. Otherwise the stream is left open and rewound, and
        /// the caller owns and disposes it. The tempo argument is not used.
        /// </summary>
        public static MemoryStream GeneratePartMidiStream(RcRhythmTrackPart trackPart, int tempo = 0)
        {
            if (trackPart == null)
                return null;

            var memoryStream = new MemoryStream();
            using (var writer = new BinaryWriter(memoryStream, System.Text.Encoding.Default, leaveOpen: true))
            {
                WriteMidiHeader(writer, 1);  // Number of tracks based on part count
                WriteMidiTrack(writer, trackPart, 0);
            }
            memoryStream.Position = 0; // Reset stream position
            return memoryStream;
        }

        public static MemoryStream GenerateTrackMidiStream(List<RcRhythmTrackPart>? trackParts, int tempo = 0)
        {
            if (trackParts == null || trackParts.Count == 0)
                return null;

            var memoryStream = new MemoryStream();
            using (var writer = new BinaryWriter(memoryStream, System.Text.Encoding.Default, leaveOpen: true))
            {
                WriteMidiHeader(writer, trackParts.Count);  // Number of tracks based on part count
                int offset = 0;
                foreach (var part in trackParts)
                {
                    part.DeselectBeats();
                    WriteMidiTrack(writer, part, offset);
                    offset += part.Bars;
                }
            }
            memoryStream.Position = 0; // Reset stream position
            return memoryStream;
        }
    }
}
