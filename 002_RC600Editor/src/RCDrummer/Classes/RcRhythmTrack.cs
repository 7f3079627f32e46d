using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using RC600_Editor.Services;

namespace RC600_Editor.RCDrummer.Classes;

/// <summary>
/// One 40,184-byte track block of RHYTHM.RC0. The 186-byte header holds the name (bytes 0-11), the
/// tempo (int16 LE at 18), the time signature (20, 21) and ten 16-byte part slots from byte 22
/// (start bar at +2, length in bars at +4). The notes follow as 4-byte entries (note, velocity,
/// ticks to the next entry as uint16 LE) on one timeline: note 0 is a rest and an all-zero entry
/// ends the list. Each part shows the bars of that timeline that its slot names, in ticks from the
/// part's first bar.
/// </summary>
public class RcRhythmTrack : INotifyPropertyChanged
{
    private const int PartSlotOffset = 22;
    private const int PartSlotSize = 16;

    /// <summary>
    /// Slot order, as RcMidiFileGenerator.ImportMidiTrack lays the parts out; an export's second
    /// MIDI track is named "Vari-A", which is what the importer takes for a part-per-track file.
    /// </summary>
    private static readonly string[] PartNames = ["Intro", "Vari-A", "Fill-A", "Vari-B", "Fill-B", "Vari-C", "Fill-C", "Vari-D", "Fill-D", "Ending"];

    public static int MidiNoteChannel { get; set; } = 10;
    public static int MidiCtlChannel { get; set; } = 1;

    /// <summary>General MIDI percussion names, notes 25 to 87.</summary>
    public static readonly Dictionary<int, string> StaticNoteInstruments = new[]
    {
        "Snare Roll", "Finger Snap", "High Q", "Slap", "Scratch Push", "Scratch Pull", "Sticks", "Square Click",
        "Metronome Click", "Metronome Bell", "Acoustic Bass Drum", "Bass Drum 1", "Side Stick", "Acoustic Snare",
        "Hand Clap", "Electric Snare", "Low Floor Tom", "Closed Hi-Hat", "High Floor Tom", "Pedal Hi-Hat", "Low Tom",
        "Open Hi-Hat", "Low-Mid Tom", "Hi-Mid Tom", "Crash Cymbal 1", "High Tom", "Ride Cymbal 1", "Chinese Cymbal",
        "Ride Bell", "Tambourine", "Splash Cymbal", "Cowbell", "Crash Cymbal 2", "Vibraslap", "Ride Cymbal 2",
        "Hi Bongo", "Low Bongo", "Mute Hi Conga", "Open Hi Conga", "Low Conga", "High Timbale", "Low Timbale",
        "High Agogo", "Low Agogo", "Cabasa", "Maracas", "Short Whistle", "Long Whistle", "Short Guiro", "Long Guiro",
        "Claves", "Hi Wood Block", "Low Wood Block", "Mute Cuica", "Open Cuica", "Mute Triangle", "Open Triangle",
        "Shaker", "Jingle Bell", "Belltree", "Castanets", "Mute Surdo", "Open Surdo"
    }.Select((name, index) => (name, index)).ToDictionary(x => x.index + 25, x => x.name);

    private string _trackName;
    private int _trackNo;
    private int _tempo;
    private int _timeSignatureBeats;
    private int _timeSignatureBar;
    private bool _isDirty;
    private bool _canSync;
    private bool _showSoundFonts;
    private long _timelineLength;
    private TimeSignatureInfo _timeSignatureInfo;
    private GridMode _selectedGridMode;
    private RcRhythmTrackPart? _selectedTrackPart;

    public RcRhythmTrack() : this(BlankTrackData())
    {
    }

    public RcRhythmTrack(byte[] trackData)
    {
        // Copies, so that a buffer pasted more than once is never shared between tracks.
        TrackData = (byte[])trackData.Clone();
        OriginalTrackData = (byte[])trackData.Clone();
        _trackName = ReadName(trackData);
        _tempo = BitConverter.ToInt16(trackData, 18);
        ApplyTimeSignature(trackData[20], trackData[21]);
        OriginalTimeSignature = TimeSignature;
        ReadNotes(trackData);

        for (int i = 0; i < PartNames.Length; i++)
        {
            int slot = PartSlotOffset + i * PartSlotSize;
            var part = new RcRhythmTrackPart(PartNames[i], trackData[slot..(slot + PartSlotSize)], this);
            long start = (part.From - 1L) * TicksPerBar, end = start + (long)part.Bars * TicksPerBar;
            var notes = Notes.Where(n => n.PlayPosition >= start && n.PlayPosition < end)
                .Select(n => PlaceNote(n.Clone(), n.PlayPosition - start)).ToList();
            SetGapDurations(notes, end - start);
            part.OriginalNotes.AddRange(notes.Select(n => n.Clone()));
            part.SetNotes(notes);
            TrackParts.Add(part);
        }
    }

    #region Bytes

    /// <summary>The track's bytes as last loaded or saved through SaveTrack.</summary>
    public byte[] TrackData { get; set; }

    /// <summary>What RcRhythmEditor.SaveAllTracks writes: the bytes as loaded (a pasted track's: the replaced track's), or as OnSaved left them.</summary>
    public byte[] OriginalTrackData { get; set; }

    /// <summary>
    /// The block with this track's name, tempo, time signature, part slots and edits: the timeline
    /// keeps its notes, and the bars of each edited part take that part's notes.
    /// </summary>
    public byte[] GetNewByteData()
    {
        byte[] data = (byte[])TrackData.Clone();
        if (TrackName != ReadName(data))
            Encoding.ASCII.GetBytes(TrackName.PadRight(RcRhythmEditor.rhythmFileTrackNameSize)[..RcRhythmEditor.rhythmFileTrackNameSize]).CopyTo(data, 0);
        BitConverter.GetBytes((short)Tempo).CopyTo(data, 18);
        data[20] = (byte)TimeSignatureBeats;
        data[21] = (byte)TimeSignatureBar;

        var notes = Notes.Select(n => n.Clone()).ToList();
        long end = _timelineLength;
        for (int i = 0; i < TrackParts.Count; i++)
        {
            var part = TrackParts[i];
            int slot = PartSlotOffset + i * PartSlotSize;
            BitConverter.GetBytes((short)(part.From - 1)).CopyTo(data, slot + 2);
            BitConverter.GetBytes((short)part.Bars).CopyTo(data, slot + 4);
            if (!part.IsDirty) continue;
            long start = (part.From - 1L) * TicksPerBar, partEnd = start + (long)part.Bars * TicksPerBar;
            notes.RemoveAll(n => n.PlayPosition >= start && n.PlayPosition < partEnd);
            notes.AddRange(part.FetchAllRowNotes(true).Select(n => { n.PlayPosition += start; return n; }));
            end = Math.Max(end, partEnd);
        }
        notes = notes.OrderBy(n => n.PlayPosition).ToList();
        SetGapDurations(notes, end);

        int offset = RcRhythmEditor.rhythmFileTrackHeaderSize;
        Array.Clear(data, offset, data.Length - offset);
        void Write(int note, int velocity, long ticks)
        {
            if (offset + 4 > RcRhythmEditor.rhythmFileTrackHeaderSize + RcRhythmEditor.rhythmFileTrackMidiDataSize)
                throw new InvalidOperationException($"Track {TrackName.Trim()} holds more notes than a track block can.");
            data[offset] = (byte)note;
            data[offset + 1] = (byte)velocity;
            BitConverter.GetBytes((ushort)ticks).CopyTo(data, offset + 2);
            offset += 4;
        }
        // A rest carries the timeline up to a first note that is not at tick 0.
        if (notes.Count > 0 && notes[0].PlayPosition > 0) Write(0, 0, notes[0].PlayPosition);
        foreach (var note in notes) Write(note.Note, note.Velocity, note.Duration);
        return data;
    }

    /// <summary>
    /// After TrackData was written: it becomes the original, the timeline is read back from it and
    /// every part takes its current notes as the revert point.
    /// </summary>
    public void OnSaved()
    {
        OriginalTrackData = (byte[])TrackData.Clone();
        ReadNotes(TrackData);
        foreach (var part in TrackParts) part.OnSaved();
        OriginalTimeSignature = TimeSignature;
        IsDirty = false;
    }

    /// <summary>Commits the selected part's rows into its notes (only that part; the others were committed when left).</summary>
    public void CommitPartEdits()
    {
        if (SelectedTrackPart is { BeatRows.Count: > 0 } part) part.CommitBeatRows();
    }

    private static byte[] BlankTrackData()
    {
        var data = new byte[RcRhythmEditor.rhythmFileTrackSize];
        (data[18], data[20], data[21]) = (120, 4, 4);
        for (int slot = PartSlotOffset; slot < PartSlotOffset + PartNames.Length * PartSlotSize; slot += PartSlotSize)
            (data[slot + 4], data[slot + 14], data[slot + 15]) = (1, 0xE6, 0x01);
        return data;
    }

    private static string ReadName(byte[] data) =>
        Regex.Replace(Encoding.ASCII.GetString(data, 0, RcRhythmEditor.rhythmFileTrackNameSize), @"[^\u0020-\u007E]", "");

    private void ReadNotes(byte[] data)
    {
        var notes = new List<RcMidiNote>();
        long position = 0;
        for (int i = RcRhythmEditor.rhythmFileTrackHeaderSize; i + 4 <= data.Length; i += 4)
        {
            int ticks = data[i + 2] | data[i + 3] << 8;
            if (data[i] == 0 && data[i + 1] == 0 && ticks == 0) break;
            if (data[i] > 0) notes.Add(PlaceNote(new RcMidiNote(data[i], data[i + 1], ticks, 0, 0, 0, 0), position));
            position += ticks;
        }
        Notes = notes;
        _timelineLength = position;
    }

    private RcMidiNote PlaceNote(RcMidiNote note, long position)
    {
        note.PlayPosition = position;
        note.BarNumber = (int)(position / TicksPerBar) + 1;
        note.BeatNumber = (int)(position % TicksPerBar / TicksPerBeat) + 1;
        note.BeatTicks = (int)(position % TicksPerBeat);
        return note;
    }

    /// <summary>Each note lasts until the next one; the last until end.</summary>
    private static void SetGapDurations(List<RcMidiNote> notes, long end)
    {
        for (int i = 0; i < notes.Count; i++)
            notes[i].Duration = (int)((i + 1 < notes.Count ? notes[i + 1].PlayPosition : Math.Max(end, notes[i].PlayPosition)) - notes[i].PlayPosition);
    }

    #endregion

    #region Track details

    public string TrackName
    {
        get => _trackName;
        set
        {
            if (_trackName == value) return;
            _trackName = value;
            OnPropertyChanged();
            IsDirty = true;
        }
    }

    public int TrackNo
    {
        get => _trackNo;
        set
        {
            _trackNo = value;
            OnPropertyChanged();
        }
    }

    public int Tempo
    {
        get => _tempo;
        set
        {
            if (_tempo == value) return;
            _tempo = value;
            foreach (var part in TrackParts) part.InvalidateMidiCache();
            OnPropertyChanged();
            IsDirty = true;
        }
    }

    public int Kit { get; set; }

    /// <summary>"4/4", "6/8"...; a meter TimeSignatureHelper refuses throws and changes nothing.</summary>
    public string TimeSignature
    {
        get => $"{TimeSignatureBeats}/{TimeSignatureBar}";
        set
        {
            var parts = value.Split('/');
            SetTimeSignature(int.Parse(parts[0]), int.Parse(parts[1]));
        }
    }

    public string OriginalTimeSignature { get; private set; }

    public int TimeSignatureBeats
    {
        get => _timeSignatureBeats;
        set => SetTimeSignature(value, _timeSignatureBar);
    }

    public int TimeSignatureBar
    {
        get => _timeSignatureBar;
        set => SetTimeSignature(_timeSignatureBeats, value);
    }

    /// <summary>The written beat (the denominator's note), as the parts count beats and bars.</summary>
    public int TicksPerBeat => _timeSignatureInfo.BaseNoteTicks;
    public int TicksPerBar => _timeSignatureInfo.TicksPerBar;
    public int TicksPerSlot => SelectedGridMode.TicksPerSlot;
    public int SlotCount => SelectedGridMode.SlotsPerBeat;

    /// <summary>The grid of the track's parts; choosing one records it as the default for its kind.</summary>
    public GridMode SelectedGridMode
    {
        get => _selectedGridMode;
        set
        {
            if (value == null || value == _selectedGridMode) return;
            _selectedGridMode = value;
            foreach (var part in TrackParts) part.GridMode = value;
            TimeSignatureHelper.PersistGridMode(value);
            OnPropertyChanged(string.Empty);
        }
    }

    private void SetTimeSignature(int beats, int bar)
    {
        if (beats == _timeSignatureBeats && bar == _timeSignatureBar) return;
        ApplyTimeSignature(beats, bar);
        foreach (var part in TrackParts)
        {
            part.GridMode = SelectedGridMode;
            part.InvalidateMidiCache();
        }
        if (TimeSignature != OriginalTimeSignature) IsDirty = true;
        OnPropertyChanged(string.Empty);
    }

    private void ApplyTimeSignature(int beats, int bar)
    {
        // GetInfo throws for a meter it refuses, before anything here changes.
        var info = TimeSignatureHelper.GetInfo(beats, bar);
        foreach (var mode in info.SupportedGridModes) mode.TimeSignatureInfo = info;
        (_timeSignatureBeats, _timeSignatureBar, _timeSignatureInfo, _selectedGridMode) = (beats, bar, info, info.DefaultGridMode);
    }

    public ObservableCollection<RcDrumInstrument> Instruments { get; } =
        new(StaticNoteInstruments.Select(kv => new RcDrumInstrument(kv.Key, kv.Value)));

    public RcDrumInstrument MetronomeInstrument { get; } = new(33, StaticNoteInstruments[33]);

    /// <summary>The whole timeline, in ticks from the track's start.</summary>
    public List<RcMidiNote> Notes { get; private set; } = new();

    public List<RcRhythmTrackPart> TrackParts { get; } = new();

    public RcRhythmTrackPart? SelectedTrackPart
    {
        get => _selectedTrackPart;
        set
        {
            if (_selectedTrackPart == value) return;
            CommitPartEdits();
            _selectedTrackPart = value;
            OnPropertyChanged();
            if (value is { BeatRows.Count: 0 }) _ = value.RebuildBeatRowsAsync();
        }
    }

    /// <summary>Refreshes everything shown of the track once it is selected.</summary>
    public void UpdateTrackDetails() => OnPropertyChanged(string.Empty);

    #endregion

    #region State

    public bool IsDirty
    {
        get => _isDirty;
        set
        {
            _isDirty = value;
            OnPropertyChanged();
        }
    }

    public bool IsInitialized { get; set; }
    public bool SaveRequired { get; set; }

    public bool CanSync
    {
        get => _canSync;
        set
        {
            _canSync = value;
            OnPropertyChanged();
        }
    }

    public bool ShowSoundFonts
    {
        get => _showSoundFonts;
        set
        {
            _showSoundFonts = value;
            OnPropertyChanged();
        }
    }

    #endregion

    #region Commands (the editor's, handed on by RcRhythmEditor.AddTrackCommands)

    public ICommand? NewTrackCommand { get; set; }
    public ICommand? ImportMidiCommand { get; set; }
    public ICommand? ExportMidiCommand { get; set; }
    public ICommand? ExportMidiPartCommand { get; set; }
    public ICommand? SaveTrackCommand { get; set; }
    public ICommand? DeleteTrackCommand { get; set; }
    public ICommand? CopyTrackCommand { get; set; }
    public ICommand? PasteTrackCommand { get; set; }
    public ICommand? RenameTrackCommand { get; set; }
    public ICommand? ShiftTrackUpCommand { get; set; }
    public ICommand? ShiftTrackDownCommand { get; set; }
    public ICommand? SyncPullCommand { get; set; }
    public ICommand? SyncPushCommand { get; set; }

    #endregion

    #region MIDI export

    /// <summary>Asks for a folder and writes the whole track there; returns the file, or null when cancelled.</summary>
    public async Task<string?> GenerateMidiFile()
    {
        string? folder = await DialogService.PickFolder(null);
        return string.IsNullOrWhiteSpace(folder) ? null : await GenerateMidiFile(folder, -1);
    }

    /// <summary>
    /// Writes the track (partIndex below 0), or the part at partIndex, to folder as "name.mid" or
    /// "name part.mid"; one MIDI track per part.
    /// </summary>
    public async Task<string> GenerateMidiFile(string folder, int partIndex)
    {
        CommitPartEdits();
        var parts = partIndex < 0 ? TrackParts : [TrackParts[partIndex]];
        string name = partIndex < 0 ? TrackName.Trim() : $"{TrackName.Trim()} {TrackParts[partIndex].PartName}";
        string path = Path.Combine(folder, name + ".mid");
        await Task.Run(() => RcMidiFileGenerator.GenerateMidiFile(parts, path));
        return path;
    }

    #endregion

    public override string ToString() => $"{TrackNo}: {TrackName.Trim()}";

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnPropertyChanged([CallerMemberName] string name = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
