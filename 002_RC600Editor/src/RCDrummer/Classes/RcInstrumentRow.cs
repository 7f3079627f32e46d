/*
 * Backs one instrument row of a rhythm track part: the row owns the RcMidiNote collection for a
 * single drum note and applies row settings (instrument, velocity, mute, solo, visibility, groove)
 * to those notes. Most edits end the same way: an initialized part is marked dirty and
 * Part.InvalidateMidiCache is called. Edits to single notes reach the same path because each
 * note's PropertyChanged is hooked as it enters the collection. Actions are exposed as ICommand
 * properties created in the constructor. Quantize and groove rewrite note timing, and changing the
 * instrument can offer to retarget matching rows in every part of the track.
 */
namespace RC600_Editor.RCDrummer.Classes;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using RC600_Editor.Services;
using RC600_Editor.Classes;

public class RcInstrumentRow : INotifyPropertyChanged
{
    /// <summary>
    /// Owning part. Quantize, Note_PropertyChanged and the Mute, Solo and IsVisible setters
    /// tolerate null, but GrooveUpdated, VelocityUpdated, InstrumentUpdated, CopyRow, PasteRow,
    /// ReloadRow and DoClear read it directly, so it must be set before those run.
    /// </summary>
    private RcRhythmTrackPart _part;
    private bool _mute = false;
    private bool _solo = false;
    private ICommand _copyCommand;
    private ICommand _pasteCommand;
    private ICommand _removeCommand;
    private ICommand _grooveCommand;
    private ICommand _clearCommand;
    private ICommand _reloadCommand;
    private ICommand _tapCommand;
    private ICommand _quantizeCommand;

    // Support for QuantizeCommand
    private async void QuantizeRow(object obj)
    {
        // Call the async Quantize and then refresh UI state for this row.
        await Quantize();
        // Refresh the UI indirectly by letting parts re-sync notes.
        await Part.RefreshEditNotes();
        // Awaited in order after Quantize finishes, so both calls run on the rewritten
        // PlayPosition, BarNumber and BeatNumber values.
        await Part.RebuildBeatRowsAsync();
    }

    /// <summary>
    /// Quantizes notes in this instrument row to the nearest time slot based on
    /// the current subdivision and any RangeSelection.
    /// </summary>
    public async Task Quantize()
    {
        // Without a part there is no tick grid, so nothing is done.
        if (Part == null) return;
        
        // The part is marked dirty before the slot check below, so it is flagged even when
        // quantizing is then skipped.
        if (Part.IsInitialized) Part.IsDirty = true;
        int ticksPerSlot = Part.TicksPerSlot;
        // Guards the division by ticksPerSlot in the rounding step.
        if (ticksPerSlot <= 0) return;

        int ticksPerBeat  = Part.TicksPerBeat;
        int ticksPerBar   = Part.TicksPerBar;
        int maxTicks      = Part.Bars * ticksPerBar;
        int tickFrom      = Part.HasRangeSelection ? Part.PlayRangeStart : 0;
        // Both bounds are inclusive. With no range selection the whole part is covered: 2 bars of
        // 1920 ticks give maxTicks 3840 and a range of 0 to 3839.
        int tickTo        = Part.HasRangeSelection ? Part.PlayRangeEnd   : maxTicks - 1;

        foreach (RcMidiNote note in Notes)
        {
            int originalPos = (int)note.PlayPosition;
            if (originalPos < tickFrom || originalPos > tickTo)
                continue;

            // Rounds to the nearest slot. Math.Round uses banker's rounding, so exact midpoints go
            // to the even slot index: with 120-tick slots, 190 becomes 240, 180 (1.5 slots)
            // becomes 240, and 60 (0.5 slots) becomes 0.
            int quantizedPos = (int)Math.Round((double)originalPos / ticksPerSlot) * ticksPerSlot;
            if (quantizedPos < 0)          quantizedPos = 0;
            // A position rounded up to the end of the part is pulled back to its last tick and so
            // is off the slot grid: with maxTicks 3840 and 120-tick slots, 3800 rounds to 3840 and
            // is stored as 3839.
            if (quantizedPos >= maxTicks)  quantizedPos = maxTicks - 1;

            note.PlayPosition = quantizedPos;
            // Bar, beat and tick-within-beat are derived again from the new position, with bar and
            // beat numbered from 1. With 1920 ticks per bar and 480 per beat, 2160 gives BarNumber
            // 2, BeatNumber 1 and BeatTicks 240.
            int barIndex    = quantizedPos / ticksPerBar;
            int withinBar   = quantizedPos % ticksPerBar;
            int beatIndex   = withinBar / ticksPerBeat;
            int beatTicks   = withinBar % ticksPerBeat;
            
            note.BarNumber   = barIndex + 1;
            note.BeatNumber  = beatIndex + 1;
            note.BeatTicks   = beatTicks;
        }

        OnPropertyChanged(nameof(Notes));
        OnPropertyChanged(nameof(HasNotes));
        // MarkDirtyFromUi is called only for an initialized part, while the cache is invalidated
        // in every case.
        if (Part.IsInitialized) Part.MarkDirtyFromUi();
        Part.InvalidateMidiCache();
    }

    /// <summary>
    /// Subscribe to Note CollectionChanged events to refresh part editing notes
    /// when notes are added or removed.
    /// </summary>
    private void OnNotesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Moves the per-note PropertyChanged hook along with each note: removed notes are unhooked
        // and added ones hooked, so edits to a single note reach Note_PropertyChanged. Notes.Clear
        // raises a Reset action whose OldItems is null, so cleared notes are not unhooked here.
        if (e.OldItems != null)
        {
            foreach (RcMidiNote note in e.OldItems)
            {
                note.PropertyChanged -= Note_PropertyChanged;
            }
        }

        if (e.NewItems != null)
        {
            foreach (RcMidiNote note in e.NewItems)
            {
                note.PropertyChanged += Note_PropertyChanged;
            }
        }

        // Before the part is initialized, collection changes invalidate the cache but leave
        // IsDirty unchanged.
        if (Part != null && Part.IsInitialized)
            Part.IsDirty = true;
        Part?.InvalidateMidiCache();
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(Notes));
    }

    /// <summary>
    /// Runs for every notification a hooked note raises, whatever property changed.
    /// </summary>
    private void Note_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Refresh MIDI cache when any note property changes
        if (Part == null) return;
        Part.InvalidateMidiCache();
        if (Part.IsInitialized) Part.IsDirty = true;
    }

    /// <summary>
    /// Steps the groove level through 0, 1, 2, 3 and back to 0. From 3 the target becomes 4 and
    /// wraps to 0, which makes GrooveUpdated clear the offsets.
    /// </summary>
    private async void Groove(object obj)
    {
        int targetGrooveLevel = GrooveLevel + 1;
        if (targetGrooveLevel > 3) targetGrooveLevel = 0;

        await GrooveUpdated(targetGrooveLevel);
    }

    /// <summary>
    /// Notifies only on a real change and updates the three flags so at most one of them is true,
    /// and none at level 0. It does not touch the notes: GrooveUpdated changes the notes first and
    /// sets this afterwards.
    /// </summary>
    public int GrooveLevel
    {   get { return _grooveLevel; } 
        set 
        { 
            if (_grooveLevel != value)
            {
                _grooveLevel = value;
                OnPropertyChanged(nameof(GrooveLevel));
                OnPropertyChanged(nameof(GrooveLevelText));
                OnPropertyChanged(nameof(HasGroove));
                this.HasLowGroove = _grooveLevel == 1;
                this.HasMediumGroove = _grooveLevel == 2;
                this.HasHighGroove = _grooveLevel == 3;
            }
        }
    }

    public string GrooveLevelText
    {
        get
        {
            switch(_grooveLevel)
            {
                case 0: return "No Groove";
                case 1: return "Low Groove";
                case 2: return "Medium Groove";
                case 3: return "High Groove";
                // Reached for any level outside 0 to 3, which the setter does not reject.
                default: return "Unknown Groove";
            }
        }
    }

    public bool HasGroove
    {
        get { return _grooveLevel > 0; }
    }

    public bool HasLowGroove
    {
        get { return _hasLowGroove; }
        set { if (_hasLowGroove != value) { _hasLowGroove = value; OnPropertyChanged(nameof(HasLowGroove)); } }
    }
    public bool HasMediumGroove
    {
        get { return _hasMediumGroove; }
        set { if (_hasMediumGroove != value) { _hasMediumGroove = value; OnPropertyChanged(nameof(HasMediumGroove)); } }
    }
    public bool HasHighGroove
    {
        get { return _hasHighGroove; }
        set { if (_hasHighGroove != value) { _hasHighGroove = value; OnPropertyChanged(nameof(HasHighGroove)); } }
    }

    /// <summary>
    /// Hands the reload of this row to the owning part.
    /// </summary>
    private void ReloadRow()
    {
        _part.ReloadRow(this);
    }

    public async Task PlayNote()
    {
        if (IsMetronome) return; // Metronome is not playable, we are just using rows to show metronome
        // Auditions the row's instrument at the row velocity through the static
        // RcRhythmTrackPart.PlayNote; the notes are not touched.
        await RcRhythmTrackPart.PlayNote(this.InstrumentNote, this.Velocity);
    }

    public string InstrumentName
    {
        get
        {
            return GetNoteInstrumentName(this.InstrumentNote);
        }
    }

    /// <summary>
    /// Looks the note up in the shared RcRhythmTrack.StaticNoteInstruments table and falls back to
    /// a generated label, for example "Note 38" when 38 has no entry.
    /// </summary>
    private string GetNoteInstrumentName(int instrumentNote)
    {
        // optimization for static note to instrument lookup
        if (RcRhythmTrack.StaticNoteInstruments.TryGetValue(instrumentNote, out var name))
            return name;
        else
            return $"Note {instrumentNote}";
    }

    public int InstrumentNote
    {
        // A metronome row reports note 0 whatever value is stored.
        get { if (IsMetronome) return 0; else return _instrumentNote; }
        set
        {
            if (value == -1) return; // Invalid value, ignore
            if (IsMetronome) return; // Cannot change instrument for metronome track

            if (_instrumentNote != value)
            {
                // The outgoing value is kept so InstrumentUpdated can name the old drum and find
                // rows that still use it.
                _instrumentNotePrevious = _instrumentNote;
                _instrumentNote = value;
                OnPropertyChanged("InstrumentNote");
                // CategoryColor, CategoryBrush and InstrumentName are computed from
                // InstrumentNote, so they are announced with it.
                OnPropertyChanged("CategoryColor");
                OnPropertyChanged("CategoryBrush");
                OnPropertyChanged("InstrumentName");
                // InstrumentUpdated is async void: the notes are retargeted synchronously, but the
                // setter returns as soon as the confirmation alert is awaited, before the user
                // answers.
                InstrumentUpdated();
            }
        }
    }

    public int Velocity
    {
        get 
        { 
            // Takes on the first note's velocity when the stored value is 0, without raising
            // PropertyChanged. The field starts at 96, so this happens only after Velocity has
            // been set to 0.
            if (_velocity == 0 && _notes.Any())
            {
                _velocity = _notes.First().Velocity;
            }

            return _velocity; 
        }
        set 
        { 
            if (_velocity != value)
            {
                _velocity = value;
                OnPropertyChanged("Velocity");
                // VelocityUpdated reads the getter back, so setting 0 on a row with notes swaps in
                // the first note's current velocity and writes that to every note: notes at 80 and
                // 100 both end at 80.
                VelocityUpdated();
            }
        }
    }

    /// <summary>
    /// Mute and Solo are kept mutually exclusive. Switching one on switches the other off through
    /// that property's own setter, which notifies and invalidates on its own; the change check
    /// stops the two setters from looping.
    /// </summary>
    public bool Mute
    {
        get { return _mute; }
        set { 
            if (_mute != value)
            {
                _mute = value;
                if (_mute && _solo) Solo = false; // If Mute is turned on while Solo is on, turn off Solo
                OnPropertyChanged("Mute");
                Part?.InvalidateMidiCache();
            }
        }
    }

    public bool Solo
    {
        get { return _solo; }
        set { 
            if (_solo != value)
            {
                _solo = value;
                if (_mute && _solo) Mute = false; // If Solo is turned on while Mute is on, turn off Mute
                OnPropertyChanged("Solo");
                Part?.InvalidateMidiCache();
            }
        }
    }

    private bool _editMode = false;
    public bool EditMode
    {
        get => _editMode;
        // Notifies on every assignment, even when the value is unchanged.
        set { _editMode = value; OnPropertyChanged("EditMode"); }
    }

    private async Task GrooveUpdated(int targetGrooveLevel)
    {
        //check all notes with offsets to the group for swing
        if (Part.IsInitialized) Part.IsDirty = true;
        // Used as a divisor below, so TicksPerSlot must not be 0.
        int ticksPerSlot = Part.TicksPerSlot;
        foreach (RcMidiNote note in Notes)
        {
            // The note's current groove offset is subtracted first to recover its ungrooved slot,
            // and an odd slot index within the beat counts as off-beat. With 120-tick slots,
            // BeatTicks 125 and offset 5 give slot 1 (off-beat); BeatTicks 240 and offset 0 give
            // slot 2 (on-beat).
            if (((note.BeatTicks - note.GrooveTicksOffset) / ticksPerSlot) % 2 == 1)
            { 
                // This note falls on an off-beat slot, apply velocity variation
                // Apply velocity variation based on current swing percentage
                note.GrooveVelocityOffset = CalculateVelocitySwing(targetGrooveLevel);

                // Apply swing based on percentage probability
                if (ShouldApplySwing(targetGrooveLevel) || targetGrooveLevel == 0)
                {
                    // Every off-beat note gets the velocity offset, but the tick offset is written
                    // only when the random check passes or the level is 0. A note that fails the
                    // check keeps its previous tick offset.
                    note.GrooveTicksOffset = CalculateSwingTicks(targetGrooveLevel);
                }

                // Compares the note's stored PlayPosition, which this loop does not otherwise
                // change, with the part length Bars × TicksPerBar, and moves any note at or past
                // that length to the last tick.
                if (note.PlayPosition >= (Part.Bars * Part.TicksPerBar))
                { 
                    // dont let groove offset put notes over the bound of the length of the track
                    note.PlayPosition = (Part.Bars * Part.TicksPerBar) - 1;
                }
            }
            else
            {
                // On-beat notes get no offset
                note.GrooveTicksOffset = 0;
                note.GrooveVelocityOffset = 0;
            }
        }

        // Set after the notes are processed, so during the loop GrooveLevel still holds the
        // previous level.
        GrooveLevel = targetGrooveLevel;
        OnPropertyChanged("Notes");
        Part?.InvalidateMidiCache(); // Timing changed
    }

    /// <summary>
    /// NextDouble returns values in [0, 1), so level 3 always passes, and level 0 or an unknown
    /// level never passes.
    /// </summary>
    private bool ShouldApplySwing(int targetGrooveLevel)
    {
        // Low Groove = 75% probability, Medium = 85%, High = 100%
        double swingProbability = targetGrooveLevel switch
        {
            1 => 0.75,
            2 => 0.85,
            3 => 1.00,
            _ => 0.0
        };
        
        return System.Random.Shared.NextDouble() < swingProbability;
    }

    /// <summary>
    /// Returns the base offset plus a random spread; Random.Next excludes its upper bound, hence
    /// variation + 1. Level 1 gives 1–3 ticks, level 2 gives 2–4 and level 3 gives 3–7.
    /// </summary>
    private int CalculateSwingTicks(int targetGrooveLevel)
    {
        if (targetGrooveLevel == 0) return 0; // No Groove applies no offset. 

        // Low Groove = 2 ticks, Medium = 3 ticks, High = 5 ticks       
        var baseOffset = targetGrooveLevel switch
        {
            1 => 2,
            2 => 3,
            3 => 5,
            _ => 0
        };

        // Add random variation: Low = ±1, Medium = ±1, High = ±2 
        var variation = targetGrooveLevel switch
        {
            1 => 1,  // Low: ±1 tick
            2 => 1,  // Medium: ±1 tick
            3 => 2,  // High: ±2 ticks
            _ => 0
        };

        var randomOffset = System.Random.Shared.Next(-variation, variation + 1);        
        return baseOffset + randomOffset;
    }

    /// <summary>
    /// Draws a value in [-v, v] and flips a positive draw to negative with probability 0.7, which
    /// keeps the range but skews the sign. At level 1 a draw of +3 comes back as -3 about 70% of
    /// the time. The result is an offset, not an absolute velocity.
    /// </summary>
    private int CalculateVelocitySwing(int targetGrooveLevel)
    {
        if (targetGrooveLevel == 0) return 0; // No Groove applies no velocity variation. 

        // Low Groove = ±4, Medium = ±7, High = ±10
        int velocityVariation = targetGrooveLevel switch
        {
            1 => 4,  // Low: ±4 velocity
            2 => 7,  // Medium: ±7 velocity
            3 => 10, // High: ±10 velocity
            _ => 0
        };

        var randomOffset = System.Random.Shared.Next(-velocityVariation, velocityVariation + 1);
        
        // Add some bias towards negative offsets to create more of a "shuffle" feel
        if (randomOffset > 0 && (System.Random.Shared.NextDouble() < 0.7))
        {
            randomOffset = -randomOffset;
        }
        
        return randomOffset;
    }

    /// <summary>
    /// Writes the row velocity onto every note; the per-note hook can also pass each write on to
    /// Note_PropertyChanged.
    /// </summary>
    private void VelocityUpdated()
    {
        if (Part.IsInitialized) Part.IsDirty = true;
        foreach (var note in Notes)
        {
            note.Velocity = Velocity;
        }
        Part?.InvalidateMidiCache(); // Velocity affects audio output
    }

    /// <summary>
    /// Retargets every note in the row to the new drum note, then may offer to replace the old drum
    /// across the whole track.
    /// </summary>
    private async void InstrumentUpdated()
    {
        if (Part.IsInitialized) Part.IsDirty = true;
        foreach (var note in Notes)
        {
            note.Note = _instrumentNote;
        }
        Part?.InvalidateMidiCache(); // Instrument changed

        // Cascade: if this row is standalone (not already part of a cascade) and was
        // re-assigned from a previously-set instrument, offer to update all other rows.
        if (Part.IsInitialized && !IsInstrumentChangeCascade &&
            _instrumentNotePrevious > 0 && _instrumentNotePrevious != _instrumentNote)
        {
            // For example, changing from 0 to 36 does not prompt because the previous value is not
            // above 0, while changing from 36 to 38 does.
            string trackName = Part.Track.TrackName;
            string previousDrumName = GetNoteInstrumentName(_instrumentNotePrevious);
            string newDrumName = GetNoteInstrumentName(InstrumentNote);
            string message = $"Replace every {previousDrumName} with {newDrumName} in track {trackName}?";
            bool blnConfirm = await CommonObjectService.ViewModel.DisplayAlert(
                "Change All Instruments?", message,
                LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_YES"),
                LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_NO"));
            if (blnConfirm)
            {
                // The cascade runs on the main thread. Parts whose beat rows or edit notes are
                // empty are rebuilt first, so their rows exist to be matched.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    foreach (var part in Part.Track.TrackParts)
                    {
                        if (part != null && (part.BeatRows.Count == 0 || part.EditNotes.Count == 0))
                        {
                            await part.RebuildBeatRowsAsync();
                        }
                        foreach (var row in part.BeatRows)
                        {
                            if (row.InstrumentNote == _instrumentNotePrevious)
                            {
                                // The flag makes the target row's own InstrumentUpdated skip the
                                // prompt, because that check runs before its first await. The
                                // cascade therefore does not ask again for each row, and the flag
                                // is cleared right after the assignment.
                                row.IsInstrumentChangeCascade = true;
                                row.InstrumentNote = InstrumentNote;
                                row.IsInstrumentChangeCascade = false;
                            }
                        }
                    }
                });
            }
        }
    }
    
    /// <summary>
    /// IsMetronome and IsNotMetronome mirror each other: each setter sets the other, and the change
    /// check ends the round trip after one step. Setting IsMetronome to true makes InstrumentNote
    /// read 0 and blocks instrument changes.
    /// </summary>
    public bool IsMetronome
    {
        get { return _isMetronome; }
        set { if (_isMetronome != value) { _isMetronome = value; this.IsNotMetronome = !value; OnPropertyChanged("IsMetronome"); } }
    }

    public bool IsVisible
    {
        get { return _isVisible; }
        set { if (_isVisible != value) 
            { 
                _isVisible = value;
                OnPropertyChanged("IsVisible");
                // Rows start hidden; a visibility change invalidates the MIDI cache in the same
                // way as Mute and Solo.
                Part?.InvalidateMidiCache();
            } 
        }
    }

    public bool IsNotMetronome
    {
        get { return _isNotMetronome; }
        set { if (_isNotMetronome != value) { _isNotMetronome = value; this.IsMetronome = !value; OnPropertyChanged("IsNotMetronome"); } }
    }
    
    public bool HasNotes
    {
        get
        {
            return _notes.Any() ? true : false;
        }
    }

    public ObservableCollection<RcMidiNote> Notes
    { 
        get { return _notes; } 
        // Replaces only the collection reference. The constructor's CollectionChanged handler
        // stays on the original collection, and notes in the new collection are not hooked.
        set { _notes = value; OnPropertyChanged("Notes"); }
    }

    public void ClearRow()
    {
        // On the main thread DoClear runs inline. From another thread it is queued, and ClearRow
        // returns before the notes are gone.
        if (MainThread.IsMainThread)
        {
            DoClear();
            return;
        }

        MainThread.BeginInvokeOnMainThread(DoClear);
    }

    public async void RemoveRow()
    {
        // Removal is handled by the static RcRhythmTrackPart.RemoveBeatRow.
        await RcRhythmTrackPart.RemoveBeatRow(this);
    }

    public void CopyRow()
    {
        // Clone the current row
        Part.CopyNotes.Clear();
        // CopyNotes is the part-wide clipboard and is emptied before this row's notes are cloned
        // into it, so a paste in any row of the part uses the last copy.
        foreach (var item in Notes)
        {
            Part.CopyNotes.Add(item.Clone());
        }
    }
    
    public void PasteRow()
    {
        if (Part.CopyNotes.Count == 0) return;

        // Counts the distinct note numbers in the clipboard. A copy holding more than one
        // instrument is rejected with an alert, and nothing is pasted.
        int uniqueNoteCount = Part.CopyNotes.Select(n => n.Note).Distinct().Count();
        if (uniqueNoteCount > 1)
        {
            DialogService.DisplayAlert("Paste Error", "Cannot paste notes with multiple instruments. Please copy notes with a single instrument.", "OK", false);
            return;
        }
        // Paste notes into the current row
        foreach (var item in Part.CopyNotes)
        {
            // Pasted clones are appended, so existing notes stay. Each Add also runs
            // OnNotesCollectionChanged, which hooks the note and invalidates the cache.
            var clonedNote = item.Clone();
            clonedNote.Note = InstrumentNote; // Ensure the note matches the row's instrument
            Notes.Add(clonedNote);
        }
        Part?.InvalidateMidiCache();
    }



    public ICommand CopyCommand 
    { 
        get { return _copyCommand; } 
        set { _copyCommand = value; OnPropertyChanged("CopyCommand"); }
    }

    public ICommand PasteCommand
    {
        get { return _pasteCommand; }
        set { _pasteCommand = value; OnPropertyChanged("PasteCommand"); }
    }

    public ICommand RemoveCommand
    {
        get { return _removeCommand; }
        set { _removeCommand = value; OnPropertyChanged("RemoveCommand");}
    }

    public ICommand GrooveCommand
    {
        get { return _grooveCommand; }
        set { _grooveCommand = value; OnPropertyChanged("GrooveCommand"); }
    }

    public ICommand ClearCommand
    {
        get => _clearCommand;
        set { _clearCommand = value; OnPropertyChanged(nameof(ClearCommand)); }
    }

    public ICommand ReloadCommand
    {
        get => _reloadCommand;
        set { _reloadCommand = value; OnPropertyChanged(nameof(ReloadCommand)); }
    }

    public ICommand TapCommand
    {
        get { return _tapCommand; }
        set { _tapCommand = value; OnPropertyChanged("TapCommand"); }
    }
    public ICommand QuantizeCommand
    {
        get { return _quantizeCommand; }
        set { _quantizeCommand = value; OnPropertyChanged("QuantizeCommand"); }
    }        

    /// <summary>
    /// Set by another row's cascade around its InstrumentNote assignment, to suppress a nested
    /// prompt.
    /// </summary>
    public bool IsInstrumentChangeCascade { get; set; } = false;

    private bool _isMetronome = false;
    private bool _isVisible = false;
    private bool _isNotMetronome = true;
    private int _grooveLevel = 0; // 0 = No Groove, 1 = Low, 2 = Medium, 3 = High
    private bool _hasLowGroove = false;
    private bool _hasMediumGroove = false;
    private bool _hasHighGroove = false;
    private int _instrumentNote = 0;
    /// <summary>
    /// -1 means no earlier instrument has been recorded yet.
    /// </summary>
    private int _instrumentNotePrevious = -1;
    private int _velocity = 96;
    private ObservableCollection<RcMidiNote> _notes = 
        new ObservableCollection<RcMidiNote>();

    public RcInstrumentRow(RcRhythmTrackPart part)
    {
        Part = part;
        OnPropertyChanged(nameof(Instruments));
        // Each command wraps a method of this row. TapCommand awaits PlayNote, while the async
        // void handlers QuantizeRow, Groove and RemoveRow run without being awaited.
        TapCommand = new Command(async () => await PlayNote());
        RemoveCommand = new Command(RemoveRow);
        ClearCommand = new Command(ClearRow);
        CopyCommand = new Command(CopyRow);
        PasteCommand = new Command(PasteRow);
        ReloadCommand = new Command(ReloadRow);
        QuantizeCommand = new Command(QuantizeRow);
        GrooveCommand = new Command(Groove);

        // Subscribe to Notes CollectionChanged to refresh part MIDI cache
        // when notes are added or removed via copy/paste or Beat Force
        _notes.CollectionChanged += OnNotesCollectionChanged;
    }

    public RcRhythmTrackPart Part 
    { 
        get { return _part; } 
        set { _part = value; OnPropertyChanged("Part"); } 
    }

    public ObservableCollection<RcDrumInstrument> Instruments 
    {
        get
        {
            // Without a part there is no instrument list; otherwise this is the track's list, the
            // same object for every row of that track.
            if (_part == null) return null;
            return _part.Track.Instruments;
        }
    }

    /// <summary>
    /// Follows InstrumentNote, so a metronome row is colored as note 0; the brush is a new object
    /// on each read.
    /// </summary>
    public Color CategoryColor => DrumCategoryHelper.GetColorForNote(InstrumentNote);
    public Brush CategoryBrush => new SolidColorBrush(CategoryColor);

    public event PropertyChangedEventHandler PropertyChanged;
    public void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public override string ToString()
    {
        // Gives text such as "BeatRow:36".
        return $"BeatRow:{InstrumentNote}";
    }

    private void DoClear()
    {
        // Clearing empties the collection, marks an initialized part dirty and invalidates the
        // cache, as the other edit paths do; HasNotes then reads false.
        Notes.Clear();
        if (Part.IsInitialized) Part.IsDirty = true;
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(Notes));
        Part?.InvalidateMidiCache();
    }
}
