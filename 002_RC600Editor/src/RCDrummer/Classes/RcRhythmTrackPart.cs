/*
 * Models one part of a rhythm track as an editable drum grid. Notes exist in several forms: Notes
 * holds committed notes shifted by the part's start bar, EditNotes is a flat unshifted working
 * list, BeatRows holds one row of notes per instrument, and OriginalNotes is the snapshot used for
 * reverting. Editing commands (copy, crop, paste, delete range, import, quantize, metronome)
 * change the rows and then rebuild EditNotes from them. The beat selection is turned into an
 * inclusive tick play range, which drives HasRangeSelection and the command enabled states.
 * Playback builds a MIDI stream from the part, caches it under a lock and drops the cache on
 * edits, and MidiHelper reports progress back through OnPlayHeadUpdate. Most changes the UI can
 * see are posted to the main thread.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using RC600_Editor.Classes;
using RC600_Editor.Services;
using RC600_Editor.ViewModels;

namespace RC600_Editor.RCDrummer.Classes;

/// <summary>
/// Implements IPlayHeadReceiver so that Play can register this instance as
/// MidiHelper.PlayHeadReceiver and receive tick updates during playback.
/// </summary>
public class RcRhythmTrackPart : INotifyPropertyChanged, IPlayHeadReceiver
{
    private RcRhythmTrack _track;
    /// <summary>
    /// Master copy of the generated MIDI for this part, guarded by _midiCacheLock. Playback only
    /// ever receives copies of it from GetCachedMidiStream, and InvalidateMidiCache disposes it.
    /// </summary>
    private MemoryStream _cachedMidiStream;
    private bool _isInitialized;
    private double _playTempo;
    private int _selectionFromBeat;
    private int _selectionToBeat;
    private RcMidiNote _selectedNote;
    /// <summary>
    /// Mirrors the selected note's BeatTicks. The SelectedNoteOffsetTicks setter compares a new
    /// value with this field to work out how far to move the note.
    /// </summary>
    private int _selectedNoteOffsetTicks;
    private bool _isDirty;
    /// <summary>
    /// Holds the bar count from before the current Bars assignment, so UpdateBarLength can tell
    /// whether bars were added or removed.
    /// </summary>
    private int _currentBarLength;
    /// <summary>
    /// Bar count restored by RevertToOriginal. It is taken from the first Bars assignment that
    /// leaves a non-zero value, and OnSaved refreshes it.
    /// </summary>
    private int _revertBarLength;
    private int _bars;
    private string _partName;
    private Brush _partBrush;

    public ICommand MetronomeCommand { get; private set; }
    public ICommand OverDubCommand { get; private set; }

    public ICommand PauseCommand { get; private set; }

    public ICommand PlayCommand { get; private set; }

    public ICommand RecordCommand { get; private set; }

    public ICommand StopCommand { get; private set; }
    /// <summary>
    /// The commands whose availability depends on selection or clipboard state are
    /// AsyncRelayCommands, so UpdateCommandsNotifyCanExecute can make the UI re-query them.
    /// </summary>
    public AsyncRelayCommand CopyCommand { get; private set; }
    public AsyncRelayCommand CropCommand { get; private set; }
    public ICommand DeselectCommand { get; private set; }
    public AsyncRelayCommand DeleteRangeCommand { get; private set; }
    public ICommand ExportMidiCommand { get; private set; }
    public ICommand ImportMidiCommand { get; private set; }
    public AsyncRelayCommand PasteCommand { get; private set; }
    public ICommand ReloadCommand { get; private set; }
    public ICommand QuantizeCommand { get; private set; }
    public ICommand AddNewInstrumentCommand { get; private set; }
    /// <summary>
    /// The owning track supplies tempo, time signature, tick sizes and the instrument list. Setting
    /// it raises a change notification only; nothing is recomputed.
    /// </summary>
    public RcRhythmTrack Track
    {
        get => _track;
        set
        {
            _track = value;
            OnPropertyChanged("Track");
        }
    }
    public bool IsInitialized
    {
        get => _isInitialized;
        set
        {
            _isInitialized = value;
            OnPropertyChanged("IsInitialized");
        }
    }
    public bool FollowPlayHeadEnabled
    {
        get => _followPlayHeadEnabled;
        set
        {
            _followPlayHeadEnabled = value;
            OnPropertyChanged(nameof(FollowPlayHeadEnabled));
        }
    }
    /// <summary>
    /// First bar of the visible bar window. Crop resets it to 1.
    /// </summary>
    public int BarWindowFrom
    {
        get => _barWindowFrom;
        set
        {
            _barWindowFrom = value;
            OnPropertyChanged(nameof(BarWindowFrom));
        }
    }


    /// <summary>
    /// Lock taken when EditNotes is replaced as a whole or snapshotted.
    /// </summary>
    private readonly object _editNotesLock = new object();
    /// <summary>
    /// Lock taken when the committed Notes list is replaced or snapshotted.
    /// </summary>
    private readonly object _notesLock = new object();
    /// <summary>
    /// False after any edit or range change. GetCachedMidiStream regenerates the stream when it is
    /// false, and OnPlayHeadUpdate restarts playback when it is false.
    /// </summary>
    private bool _midiCacheValid = false;
    private readonly object _midiCacheLock = new object();
    /// <summary>
    /// Incremented by every Play. Play-head updates queued for an earlier playback compare against
    /// it and are dropped.
    /// </summary>
    private int _playbackGeneration = 0;
    private bool _followPlayHeadEnabled = true;
    private int _barWindowFrom = 1;
    private bool _hasRangeSelection = false;
    /// <summary>
    /// Last loaded or saved notes. OnSaved replaces them and RevertToOriginal restores from them.
    /// </summary>
    public List<RcMidiNote> OriginalNotes { get; } = new();
    /// <summary>
    /// Committed notes. CommitBeatRows moves their positions forward by From - 1 bars, so they are
    /// placed in whole-track time.
    /// </summary>
    public List<RcMidiNote> Notes { get; set; } = new();
    /// <summary>
    /// Working copy of the notes in part-relative positions, normally rebuilt from BeatRows.
    /// FetchRange and PrepareBeatRows read from it.
    /// </summary>
    public List<RcMidiNote> EditNotes { get; set; } = new();
    /// <summary>
    /// Range taken by CopySelectedRange, with positions moved so the range starts at tick 0 in bar
    /// 1.
    /// </summary>
    public List<RcMidiNote> CopyNotes { get; set; } = new();
    private readonly int metronomeVelocity = 24;
    private readonly int defaultVelocity = 80;
    private bool _isBusy = false;
    private bool _hasSelectedNote = false;
    /// <summary>
    /// Bars shown at once. The MaxRenderBars setter keeps it between 1 and 24.
    /// </summary>
    private int _barWidth = 720;
    private bool _showAll = false;
    private bool _isPlaying = false;
    private int _maxRenderBars = 12;
    private bool _showBarRangeSlider = false;
    private int _barRangeSliderMax = 10;
    /// <summary>
    /// Together with _playRangeEnd, an inclusive tick range within the part. Start 0 with end Bars
    /// * TicksPerBar - 1 means the whole part.
    /// </summary>
    private int _playRangeStart = 0;
    private int _playRangeEnd = 0;
    private bool _canChangeBars = true;
    private int _maxBars = 999;
    private ObservableCollection<RcInstrumentRow> _beatRows = new();
    /// <summary>
    /// A value of -1 means no play-head step has been shown yet, so the next tick update is always
    /// posted.
    /// </summary>
    private int _lastPlayHeadStep = -1;

    /// <summary>
    /// Track must be set first because the Bars setter below reads TicksPerBar through it. MaxBars
    /// is limited for fill parts before Bars is assigned, so the setter's clamp already applies to
    /// the bar count read from partData.
    /// </summary>
    public RcRhythmTrackPart(string partName, byte[] partData, RcRhythmTrack track)
    {
        Track = track;
        PartName = partName;
        PartData = partData;
        GridMode = track.SelectedGridMode;

        // Any part whose name contains "fill", in any case, is held to exactly one bar and cannot
        // be resized.
        if (PartName.Contains("fill", StringComparison.OrdinalIgnoreCase))
        {
            MaxBars = 1;
            CanChangeBars = false;
        }

        // partData holds the zero-based start bar as a 16-bit value at offset 2 and the bar count
        // at offset 4, both read with BitConverter. From stores the start bar one-based.
        From = BitConverter.ToInt16(partData, 2) + 1;
        Bars = BitConverter.ToInt16(partData, 4);

        ExportMidiCommand = new Command(ExportMidiPart, () => true);
        ImportMidiCommand = new Command(async () => await ImportMidiPart(), () => true);
        PlayCommand = new Command(async () => await Play(), () => true);
        StopCommand = new Command(async () => await Stop(), () => true);
        MetronomeCommand = new Command(async () => await ToggleMetronome(), () => true);
        CopyCommand = new AsyncRelayCommand(Copy, CanCopy);
        CropCommand = new AsyncRelayCommand(Crop, CanCropBeats);
        PasteCommand = new AsyncRelayCommand(PasteAsync, CanPaste);
        ReloadCommand = new Command(async () => await Reload(), () => true);
        QuantizeCommand = new Command(async () => await Quantize(), () => true);
        AddNewInstrumentCommand = new Command(async () => await AddNewInstrument(), () => true);
        DeselectCommand = new Command(() => DeselectBeats(), () => true);
        DeleteRangeCommand = new AsyncRelayCommand(DeleteSelectedRange, CanDeleteSelectedRange);


        // The metronome row is built from the track's metronome instrument but is not added to
        // BeatRows. FetchAllRowNotes adds its notes separately, and only for playback.
        Metronome = InitializeBeatRow(Track.MetronomeInstrument);
        Metronome.Velocity = metronomeVelocity;
        Metronome.IsMetronome = true;
    }

    private bool CanDeleteSelectedRange()
    {
        return HasRangeSelection;
    }

    /// <summary>
    /// Chooses the instrument with the lowest positive note number that has no row yet and inserts
    /// a visible, empty row for it at the top. If every instrument already has a row, nothing
    /// happens.
    /// </summary>
    private async Task AddNewInstrument()
    {
        if (Track == null) return;
        var existingNotes = BeatRows.Select(br => br.InstrumentNote).ToHashSet();
        var instrument = Track.Instruments
            .Where(i => i.Note > 0 && !existingNotes.Contains(i.Note))
            .OrderBy(i => i.Note)
            .FirstOrDefault();
        if (instrument != null)
        {
            await CommonObjectService.RunOnUiAsync(() =>
            {
                var nRow = InitializeBeatRow(instrument);
                nRow.IsVisible = true;
                BeatRows.Insert(0, nRow);
            });
        }
    }

    /// <summary>
    /// Copy needs at least one note in EditNotes. The result is false when EditNotes is null.
    /// </summary>
    private bool CanCopy()
    {
        return EditNotes?.Count > 0;
    }
    /// <summary>
    /// Raises a change notification only when the value actually flips. The PlayRange setters
    /// assign it on every change.
    /// </summary>
    public bool HasRangeSelection
    {
        get => _hasRangeSelection;
        set
        {
            if (_hasRangeSelection != value)
            {
                _hasRangeSelection = value;
                OnPropertyChanged(nameof(HasRangeSelection));
            }
        }
    }
    /// <summary>
    /// True when the play range does not cover the whole part. Example: 2 bars of 384 ticks give a
    /// full range of 0..767, so start 0 with end 767 returns false, and start 384 returns true.
    /// </summary>
    public bool CanCropBeats()
    {
        return _playRangeStart > 0 || _playRangeEnd < (_bars * TicksPerBar) - 1;
    }

    /// <summary>
    /// Paste works in two cases: a whole part copied from a different part, or a copied beat
    /// selection together with a range selected in this part.
    /// </summary>
    private bool CanPaste()
    {
        return Track != null && ((RcRhythmEditor.CopiedTrackPart != null && RcRhythmEditor.CopiedTrackPart != this)
            || (HasRangeSelection && RcRhythmEditor.CopiedPartBeatSelection?.Count > 0));
    }

    /// <summary>
    /// Whole-part paste. When a range is selected and a beat selection is on the clipboard, the
    /// beat-selection paste is used instead.
    /// </summary>
    public async Task PasteAsync()
    {
        if(!CanPaste()) return;
        if (HasRangeSelection && RcRhythmEditor.CopiedPartBeatSelection?.Count > 0)
        {
            await PasteCopiedPartBeatSelection();
            return;
        }
     
        // Sets IsBusy, then yields so the busy state is set before the bulk changes begin.
        IsBusy = true;
        await Task.Yield();
        try
        {
            // Playback is stopped because the notes behind the current stream are about to be
            // replaced.
            if (_isPlaying)
            {
                MidiHelper.StopMidi();
                IsPlaying = false;
            }
            var copiedPart = RcRhythmEditor.CopiedTrackPart;
            Track ??= copiedPart.Track;
            // Adds a hidden row for each source instrument that this part lacks, but only where
            // the instrument exists in Track.Instruments.
            foreach (var sourceRow in copiedPart.BeatRows)
            {
                var targetRow = BeatRows.FirstOrDefault(br => br.InstrumentNote == sourceRow.InstrumentNote);
                if (targetRow == null)
                {
                    var instrument = Track.Instruments.FirstOrDefault(i => i.Note == sourceRow.InstrumentNote);
                    if (instrument != null)
                    {
                        var nRow = new RcInstrumentRow(this)
                        {
                            InstrumentNote = instrument.Note,
                            IsVisible = false,
                            Velocity = 0
                        };
                        BeatRows.Add(nRow);
                    }
                }
            }
            // Empties and hides every row so that nothing from the previous content survives the
            // paste.
            foreach (var beatRow in BeatRows)
            {
                beatRow.ClearRow();
                beatRow.IsVisible = false;
            }
            // EditNotes is replaced with clones of the source part's EditNotes, so later edits in
            // either part stay separate.
            lock (_editNotesLock)
            {
                EditNotes.Clear();
                foreach (var editNote in copiedPart.EditNotes)
                {
                    EditNotes.Add(editNote.Clone());
                }
            }

            // Only source rows that have notes are copied. A row is created here for instruments
            // the first loop could not find in Track.Instruments, so that every note gets a row.
            foreach (var sourceRow in copiedPart.BeatRows.Where(br => br.HasNotes))
            {
                var targetRow = BeatRows.FirstOrDefault(br => br.InstrumentNote == sourceRow.InstrumentNote);
                if (targetRow == null)
                {
                    targetRow = new RcInstrumentRow(this)
                    {
                        InstrumentNote = sourceRow.InstrumentNote,
                        IsVisible = true,
                        Velocity = defaultVelocity
                    };
                    BeatRows.Add(targetRow);
                }
                if (targetRow != null)
                {
                    targetRow.ClearRow();
                    targetRow.Velocity = sourceRow.Velocity;
                    foreach (var note in sourceRow.Notes)
                    {
                        // Notes are cloned and given the target row's note number, which keeps
                        // each row's notes consistent with its instrument.
                        var newNote = note.Clone();
                        newNote.Note = targetRow.InstrumentNote;
                        targetRow.Notes.Add(newNote);
                    }
                    targetRow.IsVisible = true;
               }
            }
            // Row visibility is recomputed from the new notes and the ShowAll setting.
            await UpdateShowAllAsync();
        }
        finally
        {
            UpdateCommandsNotifyCanExecute();
            IsBusy = false;
        }
    }

   

    /// <summary>
    /// Tiles the copied beats over the selected beats, repeating the copy as needed. Example in
    /// 4/4: a copy two beats long pasted over beats 5..10 places copy beats 1,2,1,2,1,2 onto bar 2
    /// beats 1-4 and bar 3 beats 1-2.
    /// </summary>
    private async Task PasteCopiedPartBeatSelection()
    {
        if (!CanPaste()) return;
        IsBusy = true;
        await Task.Yield();
        try
        {
            if (_isPlaying)
            {
                MidiHelper.StopMidi();
                IsPlaying = false;
            }
            var copyNotes = RcRhythmEditor.CopiedPartBeatSelection;
            // The copied length in beats is read from the latest note in time. CanPaste
            // guarantees the list is not empty.
            var lastNote = copyNotes.OrderBy(n => n.TotalBeatNumber(TimeSignatureBeats)).Last();
            // The copy length is the running beat number of the latest note. Empty beats after the
            // last note therefore do not count toward the copy length.
            var copyNotesBeatCount = lastNote.TotalBeatNumber(TimeSignatureBeats);
            var selectionFrom = Math.Min(SelectionToBeat, SelectionFromBeat);
            var selectionTo = Math.Max(SelectionToBeat, SelectionFromBeat);
            // If only one end of the selection is set, it is treated as a single-beat selection at
            // that end.
            if (selectionFrom == 0) selectionFrom = selectionTo;
            var selectionBeatCount = (selectionTo - selectionFrom) + 1;
            // A single-beat selection is stretched to the copy length. Example: a click on beat 9
            // with an 8-beat copy fills beats 9..16.
            if (selectionBeatCount == 1)
            {
                selectionBeatCount = copyNotesBeatCount;
            }
            DeselectBeats();
            var sizedCopyNotes = new List<RcMidiNote>();
            int copyBeatNo = 0;
            // copyBeatNo runs 1..copyNotesBeatCount and wraps back to 1, which repeats the copy
            // across longer selections.
            for (int targetBeatNo = 1; targetBeatNo <= selectionBeatCount; targetBeatNo++)
            {
                if (copyBeatNo >= copyNotesBeatCount)
                {
                    copyBeatNo = 0;
                }
                copyBeatNo++;
                // Turns a one-based running beat into a bar and beat. Example in 4/4: running beat
                // 4 gives 4 % 4 = 0 and bar floor(4 / 4) + 1 = 2, which the zero case corrects to
                // beat 4 of bar 1.
                var copyBeatNumber = copyBeatNo % Track.TimeSignatureBeats;
                var copyBarNumber = (int)Math.Floor(copyBeatNo * 1.0 / Track.TimeSignatureBeats * 1.0) + 1;
                if (copyBeatNumber == 0)
                {
                    copyBeatNumber = Track.TimeSignatureBeats;
                    copyBarNumber--;
                }
                var destinationBeatNo = targetBeatNo + selectionFrom - 1;
                var destinationBarNumber = (int)Math.Floor(destinationBeatNo * 1.0 / Track.TimeSignatureBeats * 1.0) + 1;
                var destinationBeatNumber = destinationBeatNo % Track.TimeSignatureBeats;
                if (destinationBeatNumber == 0)
                {
                    destinationBeatNumber = Track.TimeSignatureBeats;
                    destinationBarNumber--;
                }
                // Copied notes start at bar 1 beat 1 because FetchRange moved their positions, so
                // they can be matched by bar and beat here.
                var sourceNotes = copyNotes.Where(n => n.BarNumber == copyBarNumber && n.BeatNumber == copyBeatNumber).ToList();
                foreach (var sourceNote in sourceNotes)
                {
                    var newNote = sourceNote.Clone();
                    newNote.BarNumber = destinationBarNumber;
                    newNote.BeatNumber = destinationBeatNumber;
                    // Position is rebuilt from the destination bar and beat plus the note's offset
                    // inside its beat. Example: bar 2, beat 3, BeatTicks 10 with 96 ticks per beat
                    // and 384 per bar gives 384 + 192 + 10 = 586.
                    var newPlayPosition = ((destinationBarNumber - 1) * Track.TicksPerBar) +
                                      ((destinationBeatNumber - 1) * Track.TicksPerBeat) + newNote.BeatTicks;
                    newNote.PlayPosition = newPlayPosition;
                    sizedCopyNotes.Add(newNote.Clone());
                }
            }
            // Only rows for instruments that occur in the copy are touched. Other instruments keep
            // their notes in the destination beats.
            var copyInstruments = copyNotes.Select(n => n.Note).Distinct().ToList();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                foreach (var instrumentNote in copyInstruments)
                {
                    var targetRow = BeatRows.FirstOrDefault(i => i.InstrumentNote == instrumentNote);
                    if (targetRow == null)
                    {
                        targetRow = new RcInstrumentRow(this)
                        {
                            InstrumentNote = instrumentNote,
                            IsVisible = true,
                            Velocity = defaultVelocity
                        };
                        BeatRows.Add(targetRow);
                    }
                    if (targetRow != null)
                    {
                        // Notes of this instrument already inside the destination beat window are
                        // removed first, so pasted notes replace them rather than doubling them.
                        var targetRowEditNotes = targetRow.Notes.Where(n => n.TotalBeatNumber(TimeSignatureBeats) >= selectionFrom
                                                                            && n.TotalBeatNumber(TimeSignatureBeats) <= selectionFrom + selectionBeatCount - 1
                                                                            && copyInstruments.Contains(n.Note)).ToList();
                        foreach (var note in targetRowEditNotes)
                        {
                            targetRow.Notes.Remove(note);
                        }
                        var pasteRowNotes = sizedCopyNotes.Where(n => n.Note == instrumentNote);
                        foreach (var pasteRowNote in pasteRowNotes)
                        {
                            var newNote = pasteRowNote.Clone();
                            targetRow.Notes.Add(newNote);
                        }
                        // A row stays visible only if it ends up with notes.
                        targetRow.IsVisible = targetRow.HasNotes;
                    }
                }
                // EditNotes is rebuilt from every row so that it matches the grid after the paste.
                lock (_editNotesLock)
                {
                    EditNotes.Clear();
                    foreach (var beatRow in BeatRows)
                    {
                        foreach (var note in beatRow.Notes)
                        {
                            EditNotes.Add(note.Clone());
                        }
                    }
                }
            });
            await UpdateShowAllAsync();
        }
        catch (Exception ex)
        {
            // Failures are recorded on the view model's LastException and not rethrown. The
            // finally block still clears the busy state.
            CommonObjectService.ViewModel.LastException = ex;
        }
        finally
        {
            UpdateCommandsNotifyCanExecute();
            IsBusy = false;
        }
    }

    /// <summary>
    /// Clears the selection on the main thread. Setting both selection beats to 0 also makes their
    /// setters run UpdatePlayRange, which queues its own full-range reset.
    /// </summary>
    public void DeselectBeats()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            SelectionFromBeat = 0;
            SelectionToBeat = 0;
            // These lines write the backing fields directly, so they raise no PlayRangeStart or
            // PlayRangeEnd notification and do not invalidate the cache themselves.
            _playRangeStart = 0;
            _playRangeEnd = (_bars * TicksPerBar) - 1;
            HasRangeSelection = false;
            UpdateCommandsNotifyCanExecute();
        });
    }

    /// <summary>
    /// Asks for confirmation, then removes from every row each note whose running beat number lies
    /// in the selection, both ends included. After that it rebuilds EditNotes and clears the
    /// selection.
    /// </summary>
    private async Task DeleteSelectedRange()
    {
        if (!HasRangeSelection || BeatRows == null || BeatRows.Count == 0) return;
        var title = LocalizationResourceManager.Instance.GetString("GENERAL_TERM_CLEAR");
        var message = LocalizationResourceManager.Instance.GetString("GENERAL_TERM_AREYOUSURE");
        var accept = LocalizationResourceManager.Instance.GetString("GENERAL_TERM_CONFIRM");
        var cancel = LocalizationResourceManager.Instance.GetString("GENERAL_TERM_CANCEL");
        var blnConfirm = await CommonObjectService.ViewModel.DisplayAlert(title, message, accept, cancel);
        if(!blnConfirm) return;

        var selectionFrom = Math.Min(SelectionFromBeat, SelectionToBeat);
        var selectionTo = Math.Max(SelectionFromBeat, SelectionToBeat);
        // If only one end of the selection is set, only that single beat is cleared.
        if (selectionFrom == 0) selectionFrom = selectionTo;

        foreach (var row in BeatRows)
        {
            var notesToRemove = row.Notes.Where(n =>
            {
                var beat = n.TotalBeatNumber(TimeSignatureBeats);
                return beat >= selectionFrom && beat <= selectionTo;
            }).ToList();
            foreach (var note in notesToRemove)
            {
                row.Notes.Remove(note);
            }
        }
        lock (_editNotesLock)
        {
            EditNotes.Clear();
            foreach (var row in BeatRows)
                foreach (var n in row.Notes)
                    EditNotes.Add(n.Clone());
        }
        DeselectBeats();
        // The cached stream still holds the deleted notes, so it is dropped here.
        InvalidateMidiCache();
        UpdateCommandsNotifyCanExecute();
    }

    /// <summary>
    /// With a range selected, the range's notes go to the shared CopiedPartBeatSelection and the
    /// selection is cleared. Without a range, this part itself becomes CopiedTrackPart. That is a
    /// reference, not a snapshot, so a later paste reads this part's rows as they are at paste
    /// time.
    /// </summary>
    private async Task Copy()
    {
        if (!CanCopy()) return;
        await Task.Run(() =>
        {
            if (HasRangeSelection)
            {
                CopySelectedRange();
                // ToList gives the shared clipboard its own list, so a later CopySelectedRange
                // here does not change what another part pastes.
                RcRhythmEditor.CopiedPartBeatSelection = CopyNotes.ToList();
                DeselectBeats();
            }
            else
            {
                RcRhythmEditor.CopiedTrackPart = this;
            }

        });
        UpdateCommandsNotifyCanExecute();
    }

    /// <summary>
    /// NB returns copy of selection at the playrange start
    /// </summary>
    /// <returns></returns>
    public List<RcMidiNote> FetchRange()
    {
        // The range is read from a snapshot of EditNotes, not from the rows, so EditNotes must be
        // up to date when this runs.
        var range = new List<RcMidiNote>();
        List<RcMidiNote> editSnapshot;
        lock (_editNotesLock)
        {
            editSnapshot = EditNotes.ToList();
        }
        foreach (var n in editSnapshot)
        {
            // Both ends of the play range are inclusive.
            if (n.PlayPosition < _playRangeStart || n.PlayPosition > _playRangeEnd) continue;
            range.Add(n.Clone());
        }
        if (range.Count > 0)
        {
            foreach (var note in range)
            {
                // Net effect: newPos = PlayPosition - _playRangeStart, and BeatTicks is kept.
                // Example with 96 ticks per beat and 384 per bar: range start 384 and a note at
                // 400 give 16, bar 1, beat 1.
                var newPos = note.PlayPosition - note.BeatTicks - _playRangeStart + note.BeatTicks;
                note.PlayPosition = newPos;
                note.BarNumber = (int)(newPos / TicksPerBar) + 1;
                note.BeatNumber = (int)((newPos % TicksPerBar) / TicksPerBeat) + 1;
            }
        }
        return range;
    }

    /// <summary>
    /// Always clears CopyNotes first. Without a range selection it stays empty.
    /// </summary>
    public void CopySelectedRange()
    {
        CopyNotes.Clear();
        if (!HasRangeSelection) return;
        CopyNotes = FetchRange();
    }

    /// <summary>
    /// Keeps only the selected range and moves it to the start of the part. Bars becomes the
    /// highest bar number among the copied notes, 1 if there are none, capped at MaxBars. Example:
    /// a selection over bars 3-4 with notes only in bar 3 leaves a one-bar part.
    /// </summary>
    private async Task Crop()
    {
        if (!HasRangeSelection) return;
        await Task.Run(() =>
        {
            var selectionFrom = Math.Min(SelectionToBeat, SelectionFromBeat);
            var selectionTo = Math.Max(SelectionToBeat, SelectionFromBeat);
            if (selectionFrom == 0) selectionFrom = selectionTo;
            // The range is copied before DeselectBeats because CopySelectedRange needs
            // HasRangeSelection to still be true.
            CopySelectedRange();
            DeselectBeats();

            MainThread.BeginInvokeOnMainThread(() =>
            {
                var barCount = CopyNotes.Select(x => x.BarNumber).DefaultIfEmpty(1).Max();
                Bars = Math.Min(barCount, MaxBars);
                // The cropped notes now start at bar 1, so the start bar is reset as well.
                From = 1;
                lock (_editNotesLock)
                {
                    EditNotes.Clear();
                    foreach (var n in CopyNotes)
                    {
                        EditNotes.Add(n.Clone());
                    }
                }

                // Each row is refilled from the cropped notes for its instrument and hidden when
                // it gets none. Rows are not removed.
                foreach (var row in BeatRows)
                {
                    row.ClearRow();
                    var rowNotes = EditNotes.Where(n => n.Note == row.InstrumentNote).ToList();
                    if (rowNotes.Count > 0)
                    {
                        foreach (var note in rowNotes)
                        {
                            var newN = note.Clone();
                            newN.Note = row.InstrumentNote;
                            row.Notes.Add(newN);
                        }
                        row.IsVisible = true;
                    }
                    else
                    {
                        row.IsVisible = false;
                    }
                }
                // The slider maximum, the bar window and the play range are reset to cover the
                // new, shorter part.
                BarRangeSliderMax = _bars;
                BarWindowFrom = 1;
                PlayRangeStart = 0;
                PlayRangeEnd = (_bars * TicksPerBar) - 1;

            });
        });
        await UpdateShowAllAsync();
        UpdateCommandsNotifyCanExecute();
    }

    /// <summary>
    /// Runs the file-picker and import flow on a thread-pool thread.
    /// </summary>
    private async Task ImportMidiPart()
    {
        await Task.Run(ImportMidi);
    }
    /// <summary>
    /// Export is handled by the owning track's command, which receives this part as its parameter.
    /// </summary>
    private void ExportMidiPart()
    {
        Track.ExportMidiPartCommand.Execute(this);
    }
    /// <summary>
    /// Opening and closing the file checks read permission before the import.
    /// UnauthorizedAccessException and IOException are handled here.
    /// </summary>
    private async void ImportMidi()
    {
        var prompt = LocalizationResourceManager.Instance.GetString("DRUMPAD_BROWSE_MIDI_DESCRIPTION");
        var midiFile = await DialogService.PickMidiFileAsync(prompt);
        // Nothing happens when no path is returned or the file no longer exists.
        if (!string.IsNullOrWhiteSpace(midiFile) && File.Exists(midiFile))
        {
            try
            {
                using (new FileStream(midiFile, FileMode.Open, FileAccess.Read))
                {
                }
            }
            catch (UnauthorizedAccessException)
            {
                CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Error,
                    "You do not have permission to read this MIDI file.");
                return;
            }
            catch (IOException)
            {
                CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Error,
                    "Failed to import MIDI file.");
                return;
            }
            await ImportMidiFile(midiFile);
        }
    }

    /// <summary>
    /// Stops playback, imports the file into a temporary track, rescales its notes to this part's
    /// ticks per bar, and replaces all rows on the main thread. The notes come from the imported
    /// track's Notes list. The matched part only supplies the ticks per bar used for scaling.
    /// </summary>
    private async Task ImportMidiFile(string fileName)
    {
        IsBusy = true;
        await Task.Yield();
        try
        {
            if (_isPlaying)
            {
                MidiHelper.StopMidi();
                await MainThread.InvokeOnMainThreadAsync(() => IsPlaying = false);
            }

            RcRhythmTrack? newTrack = null;
            await Task.Run(() => newTrack = RcMidiFileGenerator.ImportMidiTrack(fileName));

            if (newTrack == null)
            {
                CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Error, "Failed to import MIDI file.");
                return;
            }

            // A part with the same name is preferred; otherwise the first imported part is used.
            var importedPart = newTrack.TrackParts.FirstOrDefault(p => p.PartName == PartName)
                            ?? newTrack.TrackParts.FirstOrDefault();

            if (importedPart == null)
            {
                CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Error, "No parts found in MIDI file.");
                return;
            }

            var importedNotes = newTrack.Notes.ToList();
            if (importedNotes.Count == 0)
            {
                CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Warning, "The imported MIDI file contains no notes.");
                return;
            }

            // Rescales positions and durations to this part's resolution. Example: 1920 imported
            // ticks per bar with 384 here gives a scale of 0.2, so a note at 3840 moves to 768.
            double tickScale = importedPart.TicksPerBar > 0
                ? (double)TicksPerBar / importedPart.TicksPerBar
                : 1.0;

            var scaledNotes = importedNotes.Select(n =>
            {
                var sn = n.Clone();
                sn.PlayPosition = (long)(n.PlayPosition * tickScale);
                sn.Duration = (int)(n.Duration * tickScale);
                return sn;
            }).ToList();

            // Each note counts for at least one tick of length. The bar count is rounded down and
            // kept between 1 and MaxBars. Example: a last note ending at tick 800 with 384 ticks
            // per bar gives 2 bars.
            long maxTick = scaledNotes.Max(n => n.PlayPosition + Math.Max(n.Duration, 1));
            int importedBars = (int)Math.Floor(maxTick / (double)TicksPerBar);
            importedBars = Math.Max(1, Math.Min(importedBars, MaxBars));

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // IsInitialized stays false while the rows are rebuilt, so MarkDirtyFromUi ignores
                // the changes. The finally block restores it even when something fails.
                IsInitialized = false;
                try
                {
                    Bars = importedBars;
                    // Tempo and time signature are written to the shared Track, so they also apply
                    // to the track's other parts.
                    Track.Tempo = newTrack.Tempo;
                    Track.TimeSignatureBeats = newTrack.TimeSignatureBeats;
                    Track.TimeSignatureBar = newTrack.TimeSignatureBar;

                    foreach (var row in BeatRows)
                    {
                        row.ClearRow();
                        row.IsVisible = false;
                    }
                    BeatRows.Clear();

                    // EditNotes and the rows below receive the same note objects, not clones.
                    lock (_editNotesLock)
                    {
                        EditNotes.Clear();
                        foreach (var note in scaledNotes)
                            EditNotes.Add(note);
                    }

                    var notesByInstrument = scaledNotes
                        .GroupBy(n => n.Note)
                        .ToDictionary(g => g.Key, g => g.ToList());

                    // Known instruments that have notes come first, ordered by drum category and
                    // then by name.
                    var instruments = Track.Instruments
                        .Where(i => i.Note > 0 && notesByInstrument.ContainsKey(i.Note))
                        .OrderBy(i => DrumCategoryHelper.GetSortOrderForNote(i.Note))
                        .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase);

                    foreach (var instrument in instruments)
                    {
                        var row = new RcInstrumentRow(this)
                        {
                            InstrumentNote = instrument.Note,
                            Velocity = notesByInstrument[instrument.Note].Max(n => n.Velocity),
                            IsVisible = true
                        };
                        foreach (var n in notesByInstrument[instrument.Note])
                            row.Notes.Add(n);
                        BeatRows.Add(row);
                    }

                    // Add rows for MIDI notes not in the Track.Instruments collection
                    var mappedNotes = instruments.Select(i => i.Note).ToHashSet();
                    foreach (var kv in notesByInstrument.Where(kv => !mappedNotes.Contains(kv.Key)).OrderBy(kv => kv.Key))
                    {
                        var row = new RcInstrumentRow(this)
                        {
                            InstrumentNote = kv.Key,
                            Velocity = kv.Value.Max(n => n.Velocity),
                            IsVisible = true
                        };
                        foreach (var n in kv.Value)
                            row.Notes.Add(n);
                        BeatRows.Add(row);
                    }

                    // IsDirty marks the track dirty and drops the cached stream.
                    IsDirty = true;
                    InvalidateMidiCache();
                }
                finally { IsInitialized = true; }
            });

            await UpdateShowAllAsync();
        }
        catch (Exception ex)
        {
            CommonObjectService.ViewModel.LastException = ex;
            CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Error, "Failed to import MIDI file.");
        }
        finally
        {
            UpdateCommandsNotifyCanExecute();
            IsBusy = false;
        }
    }

    public bool IsMetronomeEnabled
    {
        get => _isMetronomeEnabled;
        set
        {
            _isMetronomeEnabled = value;
            OnPropertyChanged("IsMetronomeEnabled");
        }
    }

    private bool _isMetronomeEnabled;

    public RcInstrumentRow Metronome
    {
        get => _metronome;
        set
        {
            _metronome = value;
            OnPropertyChanged("Metronome");
        }
    }
    private RcInstrumentRow _metronome;

    /// <summary>
    /// On the first enable, while the metronome row is still empty, builds four clicks per beat at
    /// sixteenth positions for the current bar count. Note 33 sounds on each beat and note 34 on
    /// the other three sixteenths. Example: 2 bars in 4/4 give 32 notes, and 96 ticks per beat put
    /// the sixteenths at 0, 24, 48 and 72. Disabling only hides the row and keeps its notes.
    /// </summary>
    async Task ToggleMetronome()
    {
        bool enable = !IsMetronomeEnabled;
        List<RcMidiNote>? newNotes = null;

        if (enable && !_metronome.HasNotes)
        {
            await Task.Run(() =>
            {
                newNotes = new List<RcMidiNote>();
                int ticksPerMeasure = TicksPerBeat * TimeSignatureBeats;

                for (int bar = 1; bar <= Bars; bar++)
                {
                    for (int beat = 1; beat <= TimeSignatureBeats; beat++)
                    {
                        for (int ts = 0; ts < 4; ts++) // 16th notes
                        {
                            int m = (bar - 1) * ticksPerMeasure;
                            int b = (beat - 1) * TicksPerBeat;
                            int ts16 = ts * (TicksPerBeat / 4);
                            int position = m + b + ts16;

                            int note = (ts == 0) ? 33 : 34;

                            var metErNote = new RcMidiNote(
                                note: note,
                                velocity: _metronome.Velocity,
                                duration: 0,
                                playPosition: position,
                                barNumber: bar,
                                beatNumber: beat,
                                beatTicks: ts16
                            );
                            newNotes.Add(metErNote);
                        }
                    }
                }
            });
        }

        // Flag, visibility and new notes are applied together on the main thread. The cache is
        // dropped because FetchAllRowNotes includes metronome notes while the row is visible.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            IsMetronomeEnabled = enable;
            _metronome.IsVisible = enable;

            if (enable && newNotes != null)
            {
                foreach (var n in newNotes)
                {
                    Metronome.Notes.Add(n);
                }
            }
            InvalidateMidiCache();
        });
    }


    /// <summary>
    /// Asks for confirmation, then empties and hides the row on the main thread. The row stays in
    /// BeatRows, so ShowAll can bring it back empty.
    /// </summary>
    public static async Task RemoveBeatRow(RcInstrumentRow beatRow)
    {
        var message = $"Are you sure you want to remove {beatRow.InstrumentName}?";
        var blnConfirm = await CommonObjectService.ViewModel.DisplayAlert(LocalizationResourceManager.Instance.GetString("GENERAL_TERM_AREYOUSURE"), message,
            LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_YES"),
            LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_NO"));
        if (!blnConfirm)
        {
            return;
        }
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            beatRow.ClearRow();
            beatRow.IsVisible = false;
        });
    }

    /// <summary>
    /// Stops MIDI off the UI thread, then resets the play head to the start of the play range and
    /// forgets the last step shown.
    /// </summary>
    public async Task Stop()
    {
        await Task.Run(MidiHelper.StopMidi);
        MainThread.BeginInvokeOnMainThread(() =>
        {
            IsPlaying = false;
            _lastPlayHeadStep = -1;
            PlayHeadPosition = PlayRangeStart;
        });
    }

    /// <summary>
    /// Acts as a toggle: any running playback is stopped first, and if a part was playing only the
    /// flag is cleared. Otherwise EditNotes is rebuilt from the rows, which honour solo and mute
    /// and include the metronome while it is visible. A copy of the cached stream is then played in
    /// the background.
    /// </summary>
    public async Task Play()
    {
        await Task.Run(MidiHelper.StopMidi);

        if (_isPlaying)
        {
            MainThread.BeginInvokeOnMainThread(() => IsPlaying = false);
            return;
        }
        // EditNotes is replaced here, so after playback starts it also holds metronome notes while
        // the metronome is visible.
        EditNotes = FetchAllRowNotes();
        if (EditNotes.Count == 0)
        {
            CommonObjectService.LogMessage(NotifyMessageLevel.Warning,
                    "RcRhythmTrackPart does not contain any edit notes");
        }

        // The stream comes from the cache, which is regenerated only if an edit or range change
        // invalidated it.
        var stream = GetCachedMidiStream();

        if (stream == null)
        {
            CommonObjectService.LogMessage(NotifyMessageLevel.Error, "Failed to generate MIDI stream for playback");
            return;
        }

        // MidiHelper's channel, tempo and receiver settings are configured before playback starts.
        MidiHelper.MidiChannel = RcRhythmTrack.MidiNoteChannel;
        MidiHelper.ControlChannel = RcRhythmTrack.MidiCtlChannel;
        MidiHelper.Bpm = Tempo;
        MidiHelper.PlayHeadReceiver = this;

        // A new generation lets OnPlayHeadUpdate drop UI updates that were still queued for the
        // previous playback.
        int generation = Interlocked.Increment(ref _playbackGeneration);
        MidiHelper.PlayMidiFileAsync(stream).FireAndForgetSafeAsync(ex =>
            CommonObjectService.LogMessage(NotifyMessageLevel.Error, $"Playback failed: {ex.Message}", ex));
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _lastPlayHeadStep = -1;
            PlayHeadPosition = PlayRangeStart;
            IsPlaying = true;
        });

    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            _isBusy = value;
            OnPropertyChanged("IsBusy");
        }
    }

    /// <summary>
    /// Part length in ticks. The Bars setter keeps it at TicksPerBar * Bars.
    /// </summary>
    public int Duration
    {
        get => _duration;
        set
        {
            _duration = value;
            OnPropertyChanged("Duration");
        }
    }
    private int _duration;

    /// <summary>
    /// One-based start bar of the part. CommitBeatRows moves notes forward by From - 1 bars into
    /// Notes, and Crop resets it to 1.
    /// </summary>
    public int From
    {
        get => _from;
        set
        {
            _from = value;
            OnPropertyChanged("From");
        }
    }

    private int _from;

    /// <summary>
    /// Track-derived values fall back to defaults when there is no track. TicksPerBar falls back to
    /// 0, which makes full-range calculations end at -1.
    /// </summary>
    public int Kit => _track?.Kit ?? 0;

    public int Tempo => _track?.Tempo ?? 120;

    public double PlayTempo
    {
        get => _playTempo;
        set
        {
            _playTempo = value;
            OnPropertyChanged("PlayTempo");
        }
    }

    public int TimeSignatureBeats => _track?.TimeSignatureBeats ?? 4;
    public int TimeSignatureBar => _track?.TimeSignatureBar ?? 4;
    public int TicksPerBeat => _track?.TicksPerBeat ?? RcRhythmEditor.rhythmFileTicksPerBeat;
    public int TicksPerBar => _track?.TicksPerBar ?? 0;
    public int TicksPerSlot => _track?.TicksPerSlot ?? 6;
    public int SlotCount => _track?.SlotCount ?? 16;

    /// <summary>
    /// A value of 0 means no selection end. Every change recomputes the play range and refreshes
    /// the command states.
    /// </summary>
    public int SelectionFromBeat
    {
        get => _selectionFromBeat;
        set
        {
            _selectionFromBeat = value;
            OnPropertyChanged("SelectionFromBeat");
            UpdatePlayRange();
            UpdateCommandsNotifyCanExecute();
        }
    }
    public int SelectionToBeat
    {
        get => _selectionToBeat;
        set
        {
            _selectionToBeat = value;
            OnPropertyChanged("SelectionToBeat");
            UpdatePlayRange();
            UpdateCommandsNotifyCanExecute();
        }
    }

    /// <summary>
    /// Writes the offset backing field directly instead of going through the
    /// SelectedNoteOffsetTicks setter, so selecting a note never moves it.
    /// </summary>
    public RcMidiNote SelectedNote
    {
        get => _selectedNote;
        set
        {
            _selectedNote = value;
            OnPropertyChanged("SelectedNote");
            HasSelectedNote = _selectedNote != null;
            if (_selectedNote == null)
            {
                SelectedNoteOffsetTicks = 0;
            }
            else
            {
                _selectedNoteOffsetTicks = SelectedNote.BeatTicks;
                OnPropertyChanged("SelectedNoteOffsetTicks");
            }
        }
    }
    public bool HasSelectedNote
    {
        get => _hasSelectedNote;
        set
        {
            _hasSelectedNote = value;
            OnPropertyChanged("HasSelectedNote");
        }
    }

    /// <summary>
    /// Moves the selected note by the change in offset and never lets its offset within the beat go
    /// below 0. Example: BeatTicks 10 at position 394, offset set to 30 moves it to 414 with
    /// BeatTicks 30. An offset change of -15 is limited to -10.
    /// </summary>
    public int SelectedNoteOffsetTicks
    {
        get => _selectedNoteOffsetTicks;
        set
        {
            var diff = value - _selectedNoteOffsetTicks;
            _selectedNoteOffsetTicks = value;
            OnPropertyChanged("SelectedNoteOffsetTicks");
            if (SelectedNote != null)
            {
                if (SelectedNote.BeatTicks + diff < 0)
                {
                    diff = -SelectedNote.BeatTicks;
                }
                SelectedNote.PlayPosition = Math.Max(0, SelectedNote.PlayPosition + (long)diff);
                SelectedNote.BeatTicks = Math.Max(0, SelectedNote.BeatTicks + diff);
                IsDirty = true;
            }
        }
    }
    /// <summary>
    /// The slider range 0..TicksPerBeat - 1 keeps the note inside its own beat.
    /// </summary>
    public int SelectedNoteMaxOffsetTicks => TicksPerBeat - 1;
    public int SelectedNoteMinOffsetTicks => 0;

    /// <summary>
    /// Drops the cached stream under the cache lock. The next Play regenerates it.
    /// </summary>
    internal void InvalidateMidiCache()
    {
        lock (_midiCacheLock)
        {
            _midiCacheValid = false;
            _cachedMidiStream?.Dispose();
            _cachedMidiStream = null;
        }
    }

    /// <summary>
    /// Regenerates the stream when it is invalid or missing, then returns an independent copy at
    /// position 0, so consuming or disposing that copy leaves the cache intact. Returns null when
    /// generation yields nothing.
    /// </summary>
    private MemoryStream GetCachedMidiStream()
    {
        lock (_midiCacheLock)
        {
            if (!_midiCacheValid || _cachedMidiStream == null)
            {
                _cachedMidiStream?.Dispose();
                _cachedMidiStream = RcMidiFileGenerator.GeneratePartMidiStream(this);
                _midiCacheValid = true;
            }
            if (_cachedMidiStream != null)
            {
                var copy = new MemoryStream();
                _cachedMidiStream.Position = 0;
                _cachedMidiStream.CopyTo(copy);
                copy.Position = 0;
                return copy;
            }
            return null;
        }
    }


    /// <summary>
    /// Posts to the main thread because CanExecuteChanged handlers update UI, which allows this to
    /// be called from any thread.
    /// </summary>
    public void UpdateCommandsNotifyCanExecute()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            CopyCommand.NotifyCanExecuteChanged();
            CropCommand.NotifyCanExecuteChanged();
            PasteCommand.NotifyCanExecuteChanged();
            DeleteRangeCommand.NotifyCanExecuteChanged();
        });

    }

    /// <summary>
    /// Turns the beat selection into an inclusive tick range. Example with 96 ticks per beat: beats
    /// 3..4 give start 192 and end 383. With both ends 0 the range covers the whole part.
    /// </summary>
    private void UpdatePlayRange()
    {
        if (_selectionFromBeat + _selectionToBeat == 0)
            MainThread.BeginInvokeOnMainThread(() =>
            {
                PlayRangeStart = 0;
                PlayRangeEnd = (Bars * TicksPerBar) - 1;
                HasRangeSelection = false;
                InvalidateMidiCache();
            });
        else
        {
            var selectionFrom = Math.Min(_selectionToBeat, _selectionFromBeat);
            var selectionTo = Math.Max(_selectionToBeat, _selectionFromBeat);
            // If only one end is set, the range covers that single beat.
            if (selectionFrom == 0) selectionFrom = selectionTo;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                PlayRangeStart = ((selectionFrom - 1) * TicksPerBeat);
                PlayRangeEnd = (selectionTo * TicksPerBeat) - 1;
                HasRangeSelection = true;
                InvalidateMidiCache();
            });
        }
    }




    public string TimeSignature => $"{TimeSignatureBeats}/{TimeSignatureBar}";

    public int BarWidth
    {
        get => _barWidth;
        set
        {
            _barWidth = value;
            OnPropertyChanged("BarWidth");
        }
    }

    /// <summary>
    /// The refresh is started without being awaited, so the setter returns at once.
    /// </summary>
    public bool ShowAll
    {
        get => _showAll;
        set
        {
            _showAll = value;
            OnPropertyChanged("ShowAll");
            _ = UpdateShowAllAsync();
        }
    }

    /// <summary>
    /// With ShowAll off, only rows that have notes are shown. With ShowAll on, an empty row is
    /// added for each track instrument with a positive note that has no row, all rows are re-sorted
    /// by note number, and every row is shown.
    /// </summary>
    public async Task UpdateShowAllAsync()
    {
        IsBusy = true;
        await Task.Yield();
        try
        {
            if (!_showAll)
            {
                // Fast path — no data parsing needed
                foreach (var beatRow in BeatRows)
                    beatRow.IsVisible = beatRow.HasNotes || _showAll;
                return;
            }

            List<RcInstrumentRow>? missingRows = null;
            List<RcInstrumentRow>? sortedRows  = null;

            await Task.Run(() =>
            {
                var existingNotes = BeatRows.Select(br => br.InstrumentNote).ToHashSet();
                missingRows = new List<RcInstrumentRow>();

                foreach (var inst in Track.Instruments.Where(i => i.Note > 0))
                {
                    if (!existingNotes.Contains(inst.Note))
                    {
                        missingRows.Add(new RcInstrumentRow(this)
                        {
                            InstrumentNote = inst.Note,
                            IsVisible      = true,
                            Velocity       = defaultVelocity
                        });
                        Task.Yield();
                    }
                }
                // The collection is rebuilt and re-sorted only when rows were added. Otherwise the
                // existing order is kept.
                if (missingRows.Count > 0)
                    sortedRows = BeatRows
                        .Concat(missingRows)
                        .OrderBy(br => br.InstrumentNote)
                        .ToList();
            });

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (missingRows?.Count > 0)
                {
                    BeatRows.Clear();
                    foreach (var row in sortedRows!) BeatRows.Add(row);
                }
                Task.Yield();
                foreach (var beatRow in BeatRows)
                    beatRow.IsVisible = beatRow.HasNotes || _showAll;
            });
        }
        finally
        {
            IsBusy = false;
            await Task.Yield();
        }
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            _isPlaying = value;
            OnPropertyChanged("IsPlaying");
        }
    }

    /// <summary>
    /// Nesting depth of dirty-suppression scopes. It is a counter rather than a flag, so nested
    /// scopes end correctly.
    /// </summary>
    private int _dirtySuppressCount;

    /// <summary>
    /// Disposable guard that bumps _dirtySuppressCount while held.
    /// </summary>
    private IDisposable SuppressDirtyTracking()
    {
        _dirtySuppressCount++;
        return new DirtySuppressScope(this);
    }

    /// <summary>
    /// Returned by SuppressDirtyTracking. Disposing it lowers the counter once.
    /// </summary>
    private sealed class DirtySuppressScope : IDisposable
    {
        private readonly RcRhythmTrackPart _owner;
        public DirtySuppressScope(RcRhythmTrackPart owner) => _owner = owner;
        public void Dispose() => _owner._dirtySuppressCount--;
    }

    private bool IsDirtyTrackingSuppressed => _dirtySuppressCount > 0;

    /// <summary>
    /// Setting it to true also marks the track dirty and drops the cached stream. Setting it to
    /// false leaves Track.IsDirty unchanged, so callers recompute that from all parts.
    /// </summary>
    public bool IsDirty
    {
        get => _isDirty;
        set
        {
            if (_isDirty == value) return;
            _isDirty = value;
            OnPropertyChanged("IsDirty");
            if (_isDirty)
            {
                Track.IsDirty = true;
                InvalidateMidiCache();
            }
        }
    }

    /// <summary>
    /// Marks the part dirty unless it is initializing or dirty tracking is suppressed.
    /// </summary>
    public void MarkDirtyFromUi()
    {
        if (!IsInitialized || IsDirtyTrackingSuppressed) return;
        IsDirty = true;
    }

    /// <summary>
    /// Clears the dirty flag while dirty tracking is suppressed.
    /// </summary>
    internal void ClearDirtyAfterSave()
    {
        using (SuppressDirtyTracking())
        {
            IsDirty = false;
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// The new value is capped at MaxBars and the previous count is kept for UpdateBarLength. The
    /// first non-zero count becomes the revert length. Bars are not resized while the previous
    /// count is 0, which is the case during construction. The render window is updated and the
    /// cached stream dropped.
    /// </summary>
    public int Bars
    {
        get => _bars;
        set
        {
            if (value == _bars) return;
            _currentBarLength = _bars;
            _bars = Math.Min(value, MaxBars);
            OnPropertyChanged("Bars");
            Duration = TicksPerBar * _bars;
            if (_revertBarLength == 0) _revertBarLength = _bars;
            if (_currentBarLength > 0)
            {
                UpdateBarLength();
            }
            UpdateRenderBars();
            InvalidateMidiCache();
        }
    }

    /// <summary>
    /// Limited to 1..24 bars. The slider is recomputed right away.
    /// </summary>
    public int MaxRenderBars
    {
        get => _maxRenderBars;
        set
        {
            _maxRenderBars = Math.Min(value, 24);
            if (_maxRenderBars < 1) _maxRenderBars = 1;
            OnPropertyChanged("MaxRenderBars");
            UpdateRenderBars();
        }
    }
    public bool ShowBarRangeSlider
    {
        get => _showBarRangeSlider;
        set
        {
            _showBarRangeSlider = value;
            OnPropertyChanged("ShowBarRangeSlider");
        }
    }

    /// <summary>
    /// When the part has more bars than fit on screen, the slider maximum is the number of possible
    /// window starts. Example: 20 bars with 12 shown give 9 starts (bars 1..9). Otherwise it equals
    /// the bar count.
    /// </summary>
    private void UpdateRenderBars()
    {
        ShowBarRangeSlider = _bars > _maxRenderBars;
        if (ShowBarRangeSlider)
        {
            BarRangeSliderMax = (_bars - _maxRenderBars) + 1;
        }
        else
        {
            BarRangeSliderMax = _bars;
        }
        // Set on the first Bars assignment, and whenever the range covered the whole part.
        if (PlayRangeEnd == 0 || !HasRangeSelection)
        {
            PlayRangeEnd = (_bars * TicksPerBar) - 1;
        }
    }

    public int BarRangeSliderMax
    {
        get => _barRangeSliderMax;
        set
        {
            _barRangeSliderMax = value;
            OnPropertyChanged("BarRangeSliderMax");
        }
    }

    /// <summary>
    /// Any change recomputes HasRangeSelection from both ends and drops the cached stream.
    /// </summary>
    public int PlayRangeStart
    {
        get => _playRangeStart;
        set
        {
            _playRangeStart = value;
            OnPropertyChanged("PlayRangeStart");
            HasRangeSelection = _playRangeStart > 0 || _playRangeEnd < (_bars * TicksPerBar) - 1;
            InvalidateMidiCache();
        }
    }

    public int PlayRangeEnd
    {
        get => _playRangeEnd;
        set
        {
            _playRangeEnd = value;
            OnPropertyChanged("PlayRangeEnd");
            HasRangeSelection = _playRangeStart > 0 || _playRangeEnd < (_bars * TicksPerBar) - 1;
            InvalidateMidiCache();
        }
    }


    /// <summary>
    /// Adjusts the notes in rows that have notes when the bar count changes. Shrinking removes
    /// notes beyond the new last bar. Growing repeats the existing bars in a cycle: going from 2 to
    /// 5 bars fills bars 3, 4 and 5 from bars 1, 2 and 1. The metronome row is not in BeatRows and
    /// is not resized.
    /// </summary>
    private void UpdateBarLength()
    {
        if (_currentBarLength == _bars) return;
        var rowsWithNotes = BeatRows.Where(br => br.HasNotes);
        foreach (var beatRow in rowsWithNotes)
        {
            if (_currentBarLength > _bars)
            {
                beatRow.Notes.RemoveRange(beatRow.Notes.Where(n => n.BarNumber > _bars).ToList());
            }
            else
            {
                // The notes are copied to a list first, so the repeats added in this loop are not
                // copied again.
                var notesCopy = beatRow.Notes.ToList();
                int sourceBars = _currentBarLength;
                int targetBars = _bars;
                for (int existingBarNumber = sourceBars + 1; existingBarNumber <= targetBars; existingBarNumber++)
                {
                    // Example with 384 ticks per bar: a note at tick 400 in bar 2 is 16 ticks into
                    // its bar, so its copy for bar 4 lands at 3 * 384 + 16 = 1168.
                    var sourceBarNumber = ((existingBarNumber - 1) % sourceBars) + 1;
                    var barsToAdd = notesCopy.Where(n => n.BarNumber == sourceBarNumber);
                    var tickOffset = (existingBarNumber - 1) * TicksPerBar;
                    var sourceTickOffset = (sourceBarNumber - 1) * TicksPerBar;
                    foreach (var n in barsToAdd)
                    {
                        var ticksInBar = (int)n.PlayPosition - sourceTickOffset;
                        var repeatedTicks = tickOffset + ticksInBar;
                        var newNote = n.Clone();
                        newNote.BarNumber = existingBarNumber;
                        newNote.PlayPosition = repeatedTicks;
                        beatRow.Notes.Add(newNote);
                    }
                }
            }
        }
    }

    public string PartName
    {
        get => _partName;
        set
        {
            _partName = value;
            OnPropertyChanged("PartName");
        }
    }

    public bool CanChangeBars
    {
        get => _canChangeBars;
        set
        {
            _canChangeBars = value;
            OnPropertyChanged("CanChangeBars");
        }
    }

    public int MaxBars
    {
        get => _maxBars;
        set
        {
            _maxBars = value;
            OnPropertyChanged("MaxBars");
        }
    }

    /// <summary>
    /// Raw part bytes supplied at construction. The constructor reads the start bar and bar count
    /// from them.
    /// </summary>
    public byte[] PartData { get; set; }

    public Brush PartBrush
    {
        get => _partBrush;
        set
        {
            _partBrush = value;
            OnPropertyChanged("PartBrush");
        }
    }

    /// <summary>
    /// Returns cloned notes sorted by position and then note number, with durations set. With no
    /// rows, it returns EditNotes, or else Notes, and asks for a revert when both are empty, the
    /// part is clean and original notes exist. With rows, mute and solo apply unless fetchForSave
    /// is set, and the metronome is added only for playback.
    /// </summary>
    public List<RcMidiNote> FetchAllRowNotes(bool fetchForSave = false)
    {
        var notes = new List<RcMidiNote>();
        if (BeatRows.Count == 0)
        {
            if (EditNotes.Count > 0) // can be populated by play()
            {
                return EditNotes.Select(n => n.Clone()).ToList();
            }

            List<RcMidiNote> notesSnapshot;
            lock (_notesLock)
            {
                notesSnapshot = Notes.ToList();
            }

            // If notes are empty but we have original notes, revert to original
            if (notesSnapshot.Count == 0 && OriginalNotes.Count > 0 && !IsDirty)
            {
                RevertToOriginal();

                lock (_notesLock)
                {
                    notesSnapshot = Notes.ToList();
                }
            }

            if (notesSnapshot.Count > 0)
            {
                foreach (var n in notesSnapshot) notes.Add(n.Clone());
                // Each note lasts until the next later position. Among notes that share a
                // position, only the last one in the sorted order gets that length and the others
                // get 0. The final note lasts to the end of the part. Example in one 384-tick bar:
                // positions 0, 0, 96 give durations 0, 96 and 288.
                notes = notes.OrderBy(n => n.PlayPosition).ThenBy(n => n.Note).ToList();
                if (notes.Count > 0)
                {
                    var lastNote = notes.First();
                    foreach (var exNote in notes)
                    {
                        exNote.Duration = 0;
                        if (exNote.PlayPosition > lastNote.PlayPosition)
                        {
                            lastNote.Duration = (int)(exNote.PlayPosition - lastNote.PlayPosition);
                        }
                        lastNote = exNote;
                    }
                    var finalNote = notes.Last();
                    finalNote.Duration = (Bars * TicksPerBar) - (int)finalNote.PlayPosition;
                }
                return notes;
            }
            return notes;
        }
        try
        {
            // When any row is soloed, only soloed rows are played. Saving ignores solo so that
            // every visible row is stored.
            var hasSoloedInstruments = BeatRows.Any(br => br.Solo);
            if (fetchForSave)
            {
                hasSoloedInstruments = false;
            }
            // Rows must be visible and hold notes. Muted rows are skipped only for playback, not
            // for saving.
            var visibleRows = BeatRows.Where(br => br.IsVisible && br.Notes.Count > 0 && (fetchForSave || !br.Mute));
            foreach (var beatRow in visibleRows)
            {
                if (hasSoloedInstruments && !beatRow.Solo) continue;
                foreach (var note in beatRow.Notes)
                {
                    notes.Add(note.Clone());
                }
            }
            if (!fetchForSave && _metronome.IsVisible)
            {
                foreach (var note in _metronome.Notes)
                {
                    notes.Add(note.Clone());
                }
            }
            if (notes.Count == 0) return notes;
            notes = notes.OrderBy(n => n.PlayPosition).ThenBy(n => n.Note).ToList();
            var firstNote = notes.First();
            foreach (var exNote in notes)
            {
                exNote.Duration = 0;
                if (exNote.PlayPosition > firstNote.PlayPosition)
                {
                    firstNote.Duration = (int)(exNote.PlayPosition - firstNote.PlayPosition);
                }
                firstNote = exNote;
            }
            var lastBarNote = notes.Last();
            lastBarNote.Duration = (Bars * TicksPerBar) - (int)lastBarNote.PlayPosition;
        }
        catch (Exception ex)
        {
            // Exceptions are stored in LastException and the notes gathered so far are returned.
            LastException = ex;
        }
        return notes;
    }

    /// <summary>
    /// Refills one row from a snapshot of the committed Notes for its instrument. The row's
    /// velocity is raised to the loudest note found but never lowered.
    /// </summary>
    public void ReloadRow(RcInstrumentRow rcInstrumentRow)
    {
        rcInstrumentRow.ClearRow();
        List<RcMidiNote> notesSnapshot;
        lock (_notesLock)
        {
            notesSnapshot = Notes.ToList();
        }
        foreach (var note in notesSnapshot.Where(en => en.Note == rcInstrumentRow.InstrumentNote))
        {
            rcInstrumentRow.Notes.Add(note.Clone());
            rcInstrumentRow.Velocity = Math.Max(rcInstrumentRow.Velocity, note.Velocity);
        }
    }

    /// <summary>
    /// Groups a snapshot of EditNotes by note number and builds one visible row for each known
    /// instrument that has notes, in category and name order, with the loudest note's velocity.
    /// Notes for note numbers missing from Track.Instruments get no row here. Rows receive the same
    /// note objects as EditNotes.
    /// </summary>
    private List<RcInstrumentRow> PrepareBeatRows()
    {
        var rows = new List<RcInstrumentRow>();
        try
        {
            IsInitialized = false;
            List<RcMidiNote> editNotesSnapshot;
            lock (_editNotesLock)
            {
                editNotesSnapshot = EditNotes.ToList();
            }
            var notesByInstrument = editNotesSnapshot
                .GroupBy(n => n.Note)
                .ToDictionary(g => g.Key, g => g.ToList());

            var instruments = Track.Instruments
                .Where(i => i.Note > 0)
                .OrderBy(i => DrumCategoryHelper.GetSortOrderForNote(i.Note))
                .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase);

            foreach (var instrument in instruments)
            {
                if (!notesByInstrument.TryGetValue(instrument.Note, out var notes))
                {
                    continue;
                }
                var row = new RcInstrumentRow(this)
                {
                    InstrumentNote = instrument.Note,
                    Velocity = notes.Max(n => n.Velocity),
                    IsVisible = true
                };
                row.Notes.AddRange(notes);
                rows.Add(row);
            }
        }
        finally
        {
            IsInitialized = true;
        }
        return rows;
    }

    /// <summary>
    /// Each row quantizes its own notes. The result is then committed to EditNotes and Notes,
    /// EditNotes is refreshed from the rows, and the rows are rebuilt from EditNotes. The finally
    /// block recomputes Track.IsDirty from all parts.
    /// </summary>
    public async Task Quantize()
    {
        IsBusy = true;
        await Task.Yield();
        try
        {
            var rowsSnapshot = BeatRows.ToList();
            foreach (var beatRow in rowsSnapshot)
            {
                await beatRow.Quantize();
            }
            // Marks the part dirty only while it is initialized and dirty tracking is not
            // suppressed.
            MarkDirtyFromUi();
            CommitBeatRows();
            await RefreshEditNotes();
            await RebuildBeatRowsAsync();
        }
        finally
        {
            IsBusy = false;
            Track.IsDirty = Track.TrackParts.Any(p => p.IsDirty);
            await Task.Yield();
        }
    }

    /// <summary>
    /// Restores the original notes when there are any, then clears the dirty flag. The track's
    /// dirty flag is cleared only when no part of the track is still dirty.
    /// </summary>
    public async Task Reload()
    {
        IsInitialized = false;
        IsBusy = true;
        await Task.Yield();
        try
        {
            if (OriginalNotes.Count > 0)
            {
                RevertToOriginal();
            }
        }
        finally
        {
            IsInitialized = true;
            IsBusy = false;
            IsDirty = false;
            if(!Track.TrackParts.Any(p => p.IsDirty)) Track.IsDirty = false;
            await Task.Yield();
        }
    }

    /// <summary>
    /// Dirty tracking is suppressed for the whole rebuild, across its awaits, so repopulating the
    /// rows does not mark the part dirty. If EditNotes is empty it is refilled from the rows or
    /// from Notes first. The rows are then prepared on a worker thread and swapped in on the main
    /// thread.
    /// </summary>
    public async Task RebuildBeatRowsAsync()
    {
        using (SuppressDirtyTracking())
        {
            List<RcInstrumentRow>? preparedRows = null;

            bool needsRefresh;
            lock (_editNotesLock)
            {
                needsRefresh = EditNotes.Count == 0;
                if (needsRefresh)
                {
                    EditNotes.Clear();
                }
            }
            if (needsRefresh)
            {
                await RefreshEditNotes();
            }

            preparedRows = await Task.Run(PrepareBeatRows);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                BeatRows.Clear();
                foreach (var row in preparedRows)
                {
                    BeatRows.Add(row);
                }
            });
        }
    }

    /// <summary>
    /// Creates an empty row with only the instrument note set. Velocity and visibility are left at
    /// their defaults.
    /// </summary>
    private RcInstrumentRow InitializeBeatRow(RcDrumInstrument instrument)
    {
        var row = new RcInstrumentRow(this)
        {
            InstrumentNote = instrument.Note
        };
        return row;
    }
    /// <summary>
    /// Collects clones from the rows, or from Notes when there are no rows. The last note in list
    /// order, which is not necessarily the latest in time, is given a duration up to the end of the
    /// part. The result replaces EditNotes on the UI thread and the cached stream is dropped.
    /// </summary>
    public async Task RefreshEditNotes()
    {
        var newNotes = new List<RcMidiNote>();

        if (BeatRows != null && BeatRows.Count > 0)
        {
            foreach (var row in BeatRows.ToList())
            {
                foreach (var note in row.Notes.ToList())
                {
                    var editNote = note.Clone();
                    newNotes.Add(editNote);
                }
            }
        }
        else
        {
            List<RcMidiNote> notesSnapshot;
            lock (_notesLock)
            {
                notesSnapshot = Notes.ToList();
            }
            foreach (var note in notesSnapshot)
            {
                var editNote = note.Clone();
                newNotes.Add(editNote);
            }
        }
        if (newNotes.Count > 0)
        {
            var lastNote = newNotes.Last();
            lastNote.Duration = (Bars * TicksPerBar) - (int)lastNote.PlayPosition;
        }
        await MainViewModel.RunOnUiAsync(() =>
        {
            lock (_editNotesLock)
            {
                EditNotes.Clear();
                foreach (var n in newNotes)
                {
                    EditNotes.Add(n);
                }
            }
            UpdateCommandsNotifyCanExecute();
            InvalidateMidiCache();
        });
    }

    /// <summary>
    /// Collects notes as for saving, which includes muted rows, ignores solo and leaves out the
    /// metronome. EditNotes keeps them in part time. Notes gets copies moved forward by From - 1
    /// bars; example: From 3 with 384 ticks per bar moves bar 1 tick 10 to bar 3 tick 778.
    /// </summary>
    public void CommitBeatRows()
    {
        var editNotes = FetchAllRowNotes(true);
        lock (_editNotesLock)
        {
            EditNotes.Clear();
            foreach (var note in editNotes)
                EditNotes.Add(note.Clone());
        }
        lock (_notesLock)
        {
            Notes.Clear();

            var barShift = From - 1;
            var ticksShift = barShift * TicksPerBar;
            foreach (var note in editNotes)
            {
                var copy = note.Clone();
                copy.BarNumber += barShift;
                copy.PlayPosition += ticksShift;
                Notes.Add(copy);
            }
        }
        UpdateCommandsNotifyCanExecute();
    }

    /// <summary>
    /// Runs on the main thread. It restores the revert bar count, refills Notes with clones of
    /// OriginalNotes, clears EditNotes and the rows, refreshes EditNotes from Notes (because there
    /// are no rows yet), and then rebuilds the rows. Failures during the refresh are ignored and
    /// the row rebuild still runs.
    /// </summary>
    public void RevertToOriginal()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            IsInitialized = false;
            Bars = _revertBarLength;

            lock (_notesLock)
            {
                Notes.Clear();
                foreach (var note in OriginalNotes)
                {
                    Notes.Add(note.Clone());
                }
            }

            EditNotes.Clear();
            BeatRows.Clear();
            try
            {
                await RefreshEditNotes().ConfigureAwait(false);
            }
            catch (Exception) { }
            foreach (var row in PrepareBeatRows())
            {
                BeatRows.Add(row);
            }
            IsDirty = false;
            IsInitialized = true;
            InvalidateMidiCache();
            // Restores the track's original time signature only if it was changed.
            if (Track.TimeSignature != Track.OriginalTimeSignature) Track.TimeSignature = Track.OriginalTimeSignature;
        });
    }

    /// <summary>
    /// Plays one preview note immediately through MidiHelper. The note is not added to any row.
    /// </summary>
    public static async Task PlayNote(int note, int velocity)
    {
        var mNote = new RcMidiNote(note, velocity, 24, 0, 0, 0, 24);
        await MidiHelper.PlayNoteAsync(mNote);
    }

    public ObservableCollection<RcInstrumentRow> BeatRows
    {
        get => _beatRows;
        set
        {
            _beatRows = value;
            OnPropertyChanged("BeatRows");
        }
    }

    private int _playHeadPosition;
    private GridMode gridMode;

    public int PlayHeadPosition
    {
        get => _playHeadPosition;
        set
        {
            _playHeadPosition = value;
            OnPropertyChanged("PlayHeadPosition");
        }
    }
    public Exception LastException { get; private set; }

    public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// A tick value of -1 is handled as a signal. If the cache was invalidated during playback,
    /// playback is stopped and started again so that edits are heard; otherwise nothing happens.
    /// Other tick values are relative to the play range start and are snapped to slot steps, and
    /// the play head moves only when the step changes. Example: range start 192, 6 ticks per slot,
    /// ticks 20 give 212, step 35, play head 210.
    /// </summary>
    public async void OnPlayHeadUpdate(long ticks)
    {
        if (ticks == -1)
        {
            if (_midiCacheValid == false)
            {
                Stop();
                Task.Yield();
                _isPlaying = false;
                await MainThread.InvokeOnMainThreadAsync(() => IsPlaying = false);
                Play();
            }
            return;
        }

        var capturedGeneration = _playbackGeneration;
        ticks += PlayRangeStart;
        var step = (int)(ticks / TicksPerSlot);
        if (step == _lastPlayHeadStep) return;
        _lastPlayHeadStep = step;
        var stepTick = step * TicksPerSlot;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Drops an update that was queued before a newer Play started.
            if (_playbackGeneration != capturedGeneration) return;
            PlayHeadPosition = stepTick;
        });
    }

    /// <summary>
    /// Rows collected as for saving become both the committed notes and the new originals. The
    /// current bar count becomes the revert length and the dirty flag is cleared.
    /// </summary>
    internal void OnSaved()
    {
        _revertBarLength = Bars;
        var editSnapshot = FetchAllRowNotes(true);
        lock (_notesLock)
        {
            OriginalNotes.Clear();
            Notes.Clear();
            foreach (var n in editSnapshot)
            {
                Notes.Add(n.Clone());
                OriginalNotes.Add(n.Clone());
            }
        }
        ClearDirtyAfterSave();
        InvalidateMidiCache();
    }

    /// <summary>
    /// Returns a new list under the lock, but it holds the same note objects as Notes.
    /// </summary>
    public List<RcMidiNote> GetNotesSnapshot()
    {
        lock (_notesLock)
        {
            return Notes.ToList();
        }
    }

    /// <summary>
    /// Replaces the committed notes with the given objects themselves, not clones.
    /// </summary>
    public void SetNotes(IEnumerable<RcMidiNote> notes)
    {
        lock (_notesLock)
        {
            Notes.Clear();
            foreach (var n in notes) Notes.Add(n);
        }
    }

    /// <summary>
    /// The finalizer disposes the cached stream if the part is collected while it still holds one.
    /// </summary>
    ~RcRhythmTrackPart()
    {
        lock (_midiCacheLock)
        {
            _cachedMidiStream?.Dispose();
            _cachedMidiStream = null;
        }
    }
    /// <summary>
    /// Read from the track's selected grid mode at construction. Only code in this assembly can
    /// change it.
    /// </summary>
    public GridMode GridMode
    {
        get => gridMode;
        internal set
        {
            gridMode = value;
            OnPropertyChanged("GridMode");
        }
    }

}
