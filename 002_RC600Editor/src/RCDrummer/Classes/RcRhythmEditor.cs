/*
 * Loads a rhythm file as a 12-byte header followed by fixed 40184-byte track blocks. Each named
 * block becomes an RcRhythmTrack in an observable collection. Edits go back to disk either by
 * patching one block in place (SaveTrack) or by rebuilding the whole file with 50 block slots
 * (SaveAllTracks). Init must run once, through EnsureInitialized, before the editor is used: it
 * builds the shared commands that every track also receives through AddTrackCommands, hooks
 * collection changes, starts a 5-second hardware check and picks a MIDI output device. After a
 * load sets IsInitialized, adding, removing, moving or resetting tracks schedules a Save All 1.5
 * seconds later on the UI dispatcher. Sync Pull and Sync Push copy the whole file between a local
 * path and DATA/RHYTHM.RC0 on the looper drive.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using RC600_Editor.Classes;
using RC600_Editor.Dialogs;
using RC600_Editor.RCDrummer.Views;
using RC600_Editor.Services;
using Syncfusion.Maui.Inputs;
using Command = Microsoft.Maui.Controls.Command;

namespace RC600_Editor.RCDrummer.Classes;

public partial class RcRhythmEditor : INotifyPropertyChanged
{
    #region Private Members
    /// <summary>
    /// Save, delete, load, selection and MIDI-stop failures are stored here instead of being
    /// rethrown, so a caller must read LastException to learn that one of them failed.
    /// </summary>
    private Exception? _lastException;
    // Dependency Injection Services
    private readonly INotificationService _notificationService;
    private readonly IHardwareConnectionService _hardwareConnectionService;
    private readonly ILicensingService _licensingService;
    private readonly IMidiDeviceService _midiDeviceService;
    /// <summary>
    /// Set only inside the lock in EnsureInitialized, after Init has finished.
    /// </summary>
    private bool _didInit;
    /// <summary>
    /// Byte image of the last copied track, taken from GetNewByteData; PasteTrackCommand can only
    /// execute while this is non-null.
    /// </summary>
    private byte[]? copyTrackBytes;
    private RcRhythmTrack? _selectedTrack;
    private string? _headerText;
    private string? _rhythmFileName;
    /// <summary>
    /// One-shot timer for the pending Save All; null when no save is waiting, and replaced on every
    /// qualifying collection change.
    /// </summary>
    System.Timers.Timer? _saveDebounceTimer;
    private MidiDeviceInfo? _selectedRhythmMidiDevice;

    #endregion

    #region Public Members
    /// <summary>
    /// File layout: the header, then track i (0-based) at rhythmFileHeaderSize + i *
    /// rhythmFileTrackSize. For example, track 3 (index 2) starts at 12 + 2 * 40184 = 80380.
    /// </summary>
    public static readonly int rhythmFileHeaderSize = 12; // 12 bytes file header
    /// <summary>
    /// 186 header bytes + 39998 MIDI bytes = 40184, so the track header and the MIDI data fill a
    /// block exactly; Load reads the name from the first 12 bytes of each block.
    /// </summary>
    public static readonly int rhythmFileTrackSize = 40184; // 40KB per track
    public static readonly int rhythmFileTrackNameSize = 12; // 12 bytes for track name
    public static readonly int rhythmFileTrackHeaderSize = 186; // track header size
    public static readonly int rhythmFileTrackMidiDataSize = 39998; // midi data size
    public static readonly int rhythmFileTicksPerBeat = 96; // 96 ticks per quarter note - this is the tick resolution of the RC600 MIDI data inside a rhythm track
    /// <summary>
    /// Guards Init so that two threads calling EnsureInitialized at the same moment cannot both run
    /// it.
    /// </summary>
    private readonly object _initLock = new();

    /// <summary>
    /// The commands below stay null until Init creates them; Init also hands the same instances to
    /// every track.
    /// </summary>
    public ICommand? BrowseCommand { get; private set; }
    public ICommand? ShowFileInfoCommand { get; private set; }
    public ICommand? NewTrackCommand { get; private set; }
    public ICommand? ImportMidiCommand { get; private set; }
    public ICommand? ExportMidiCommand { get; private set; }
    public ICommand? ExportMidiPartCommand { get; private set; }
    public ICommand? DeleteTrackCommand { get; private set; }
    public ICommand? CopyTrackCommand { get; private set; }
    public ICommand? RenameTrackCommand { get; private set; }
    /// <summary>
    /// Typed as Command rather than ICommand so the copy command can call ChangeCanExecute on it
    /// once bytes are available.
    /// </summary>
    public Command<RcRhythmTrack>? PasteTrackCommand { get; private set; }
    public ICommand? ShiftTrackUpCommand { get; private set; }
    public ICommand? ShiftTrackDownCommand { get; private set; }
    public ICommand? SaveTrackCommand { get; private set; }
    public ICommand? SaveAllCommand { get; private set; }
    /// <summary>
    /// Typed as Command, like PasteTrackCommand, so their ChangeCanExecute is reachable without a
    /// cast.
    /// </summary>
    public Command? SyncPullCommand { get; private set; }
    public Command? SyncPushCommand { get; private set; }
    public ICommand? PlaySelectedTrackCommand { get; private set; }
    /// <summary>
    /// Static, so every editor instance and every track share one copied note selection.
    /// </summary>
    public static List<RcMidiNote> CopiedPartBeatSelection { get; set; } = new List<RcMidiNote>();
    public Exception? LastException
    {
        get => _lastException;
        set => _lastException = value;
    }

    /// <summary>
    /// Quiet period that DebounceSaveAllTracks waits after the last collection change before saving
    /// all tracks.
    /// </summary>
    private readonly TimeSpan _debounceDelay = TimeSpan.FromMilliseconds(1500);

    #endregion

    #region Constructors and Initializers
    /// <summary>
    /// Resolves the four services from CommonObjectService and chains to the injecting constructor,
    /// which throws ArgumentNullException if any of them resolves to null.
    /// </summary>
    public RcRhythmEditor() : this(
        CommonObjectService.GetService<INotificationService>(),
        CommonObjectService.GetService<IHardwareConnectionService>(),
        CommonObjectService.GetService<ILicensingService>(),
        CommonObjectService.GetService<IMidiDeviceService>())
    {
    }

    public RcRhythmEditor(
        INotificationService notificationService,
        IHardwareConnectionService hardwareConnectionService,
        ILicensingService licensingService,
        IMidiDeviceService midiDeviceService)
    {
        // Each service is checked here, so later members can use the fields without null checks.
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _midiDeviceService = midiDeviceService ?? throw new ArgumentNullException(nameof(midiDeviceService));
        _hardwareConnectionService = hardwareConnectionService ?? throw new ArgumentNullException(nameof(hardwareConnectionService));
        _licensingService = licensingService ?? throw new ArgumentNullException(nameof(licensingService));
    }

    /// <summary>
    /// Clears the loaded file and track state but keeps the commands, the MIDI device and _didInit,
    /// so a later Load works without running Init again. RhythmFileName is cleared first. A Reset
    /// from Tracks.Clear while IsInitialized is still true therefore schedules a Save All that
    /// finds no file and returns. SelectedTrack = null is ignored by its setter, apart from
    /// stopping MIDI.
    /// </summary>
    public void Disconnect()
    {
        RhythmFileName = null;
        Tracks.Clear();
        TrackNames.Clear();
        HeaderData = null;
        SelectedTrack = null;
        IsLoaded = false;
        IsInitialized = false;
    }

    /// <summary>
    /// Double-checked locking: the unlocked check skips the lock once Init has run, and the second
    /// check inside the lock stops a thread that waited on it from running Init again.
    /// </summary>
    public void EnsureInitialized()
    {
        if (_didInit) return;

        lock (_initLock)
        {
            if (_didInit) return;
            Init();
            _didInit = true;
        }
    }

    private void Init()
    {
        // Subscribes to the current backing collection directly; if Tracks is later swapped, its
        // setter moves the handler to the new collection.
        _tracks.CollectionChanged += Tracks_CollectionChanged;
        // Copies the drive's current availability now; the PropertyChanged handler below keeps
        // CanSync up to date afterwards.
        CanSync = _hardwareConnectionService.SyncToLooperDriveAvailable;
        // Initialize MIDI device list
        InitializeMidiDevices();
        // The update runs on the thread pool. The CanSync setter pushes the new value to every
        // track and raises PropertyChanged only when the value actually changes.
        _hardwareConnectionService.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == "SyncToLooperDriveAvailable")
            {
                Task.Run(() =>
                {
                    CanSync = _hardwareConnectionService.SyncToLooperDriveAvailable;
                }).FireAndForgetSafeAsync();
            }
        };

        // Set up periodic looper drive device monitoring
        var dispatcherTimer = Application.Current?.Dispatcher.CreateTimer();
        // Without a current Application there is no dispatcher, so no periodic hardware check is
        // started.
        if (dispatcherTimer is not null)
        {
            dispatcherTimer.Interval = TimeSpan.FromSeconds(5); // Check every 5 seconds
            // Exceptions are swallowed so that one failed check does not end the 5-second polling;
            // the next tick simply tries again.
            dispatcherTimer.Tick += async (s, e) =>
            {
                try
                {
                    await _hardwareConnectionService.CheckForHardwareLooperAsync();
                }
                catch (Exception)
                {
                    // Ignore errors in periodic checks
                }
            };
            dispatcherTimer.Start();
        }

        // File browsing runs on the thread pool, and exceptions that reach the task are reported
        // as error notifications.
        BrowseCommand = new Command(
            () => Task.Run(BrowseForFile).FireAndForgetSafeAsync(ex => _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, ex.Message, ex)),
            () => true);
        // Enabled only for an existing file; the RhythmFileName setter calls ChangeCanExecute, so
        // the button follows every load and disconnect.
        ShowFileInfoCommand = new Command(
            () => ShowFileInfo(),
            () => !string.IsNullOrWhiteSpace(RhythmFileName) && File.Exists(RhythmFileName));

        SaveAllCommand = new Command(() => SaveAllTracks(), () => true);

        SaveTrackCommand = new Command<RcRhythmTrack?>(
            track => SaveTrack(track),
            track => track != null);

        NewTrackCommand = new Command(() => NewTrack(), () => true);

        DeleteTrackCommand = new Command<RcRhythmTrack?>(
            track => DeleteTrack(track),
            track => track != null);

        // Moving the first track up does nothing. Otherwise Move raises a Move change, which
        // schedules a Save All, and UpdateTrackNames renumbers TrackNo to the new order.
        ShiftTrackUpCommand = new Command<RcRhythmTrack?>(
            track =>
            {
                if (track is not null && Tracks.Contains(track))
                {
                    int index = Tracks.IndexOf(track);
                    if (index > 0)
                    {
                        Tracks.Move(index, index - 1);
                        UpdateTrackNames();
                    }
                }
            },
            track => track != null);

        // Mirrors shift up: the last track, at index Count - 1, stays where it is.
        ShiftTrackDownCommand = new Command<RcRhythmTrack?>(
            track =>
            {
                if (track is not null && Tracks.Contains(track))
                {
                    int index = Tracks.IndexOf(track);
                    if (index < Tracks.Count - 1)
                    {
                        Tracks.Move(index, index + 1);
                        UpdateTrackNames();
                    }
                }
            },
            track => track != null);

        // Copies a byte snapshot, not a reference, so later edits to the source track do not
        // change what is pasted. ChangeCanExecute then enables paste.
        CopyTrackCommand = new Command<RcRhythmTrack?>(
            track =>
            {
                if (track != null)
                {
                    copyTrackBytes = track.GetNewByteData();
                    PasteTrackCommand?.ChangeCanExecute();
                }
            },
            track => track != null);

        // Paste replaces the target track in place with a new track built from the copied bytes.
        // Assigning Tracks[index] raises a Replace change, which Tracks_CollectionChanged ignores,
        // so no automatic Save All follows a paste.
        PasteTrackCommand = new Command<RcRhythmTrack?>(
            track =>
            {
                if (track != null)
                {
                    if (copyTrackBytes != null && copyTrackBytes.Length > 0)
                    {
                        int index = Tracks.IndexOf(track);
                        RcRhythmTrack newTrack = new(copyTrackBytes);
                        AddTrackCommands(newTrack);
                        newTrack.IsDirty = true;
                        newTrack.OriginalTrackData = track.OriginalTrackData; // Save All writes the replaced track until this one is saved.
                        Tracks[index] = newTrack;
                        SelectedTrack = Tracks[index];
                        UpdateTrackNames();
                    }
                }
            },
            track => track != null && copyTrackBytes != null);

        // Enabled only when a track is selected and that track has a selected part.
        ExportMidiPartCommand = new Command(() => ExportMidiPart(), () =>
        {
            return SelectedTrack != null && SelectedTrack.SelectedTrackPart != null;
        });

        // The track! dereference relies on CanExecute rejecting null; maxLength matches the
        // 12-byte name field of a track block.
        RenameTrackCommand = new Command<RcRhythmTrack?>(
            async track =>
            {
                string? name = await DialogService.DisplayPromptAsync("Rename Track", $"New name for track {track!.TrackNo}", initialValue: track.TrackName.Trim(), maxLength: rhythmFileTrackNameSize);
                // A cancelled prompt or a blank entry keeps the old name.
                if (string.IsNullOrWhiteSpace(name)) return;
                track.TrackName = name;
                // UpdateTrackNames pushes the new name to TrackNames and to the view model's user
                // pattern list.
                await UpdateTrackNames();
            },
            track => track != null);

        // Both commands are always enabled; SyncPull and SyncPush check CanSync themselves and do
        // nothing without a looper drive.
        SyncPullCommand = new Command(() => SyncPull(), () => true);
        SyncPushCommand = new Command(() => SyncPush(), () => true);

        // Playback runs on the thread pool. Exceptions only go to the console, while
        // PlaySelectedTrack reports its own failures as notifications.
        PlaySelectedTrackCommand = new Command(
            () =>
            {
                Console.WriteLine($"*** UI COMMAND: PlaySelectedTrackCommand EXECUTED ***");
                Console.WriteLine($"*** DEBUG: Play command is definitely being called! ***");
                Task.Run(async () =>
                {
                    try
                    {
                        await PlaySelectedTrack();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"*** UI COMMAND: Command execution failed: {ex.Message} ***");
                    }
                });
            },
               () =>
               {
                   // Enable play button when both track and device are selected
                   var canPlay = SelectedTrack != null && SelectedRhythmMidiDevice != null;
                   // Re-evaluated when the SelectedTrack and SelectedRhythmMidiDevice setters call
                   // ChangeCanExecute.
                   Console.WriteLine($"*** CANEXECUTE: Command can execute = {canPlay} ***");
                   return canPlay;
               });

        // Import runs on the thread pool, with the same error reporting as browsing.
        ImportMidiCommand = new Command(() => Task.Run(ImportMidi).FireAndForgetSafeAsync(ex => _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, ex.Message, ex)), () => true);
        ExportMidiCommand = new Command(() =>
        {
            ExportMidi();
        }, () => true);
    }

    /// <summary>
    /// Exports MIDI
    /// </summary>
    public async void ExportMidiPart()
    {
        // Reads SelectedTrack once, so a selection change during the folder dialog cannot switch
        // tracks partway through this method.
        RcRhythmTrack? track = SelectedTrack;
        if (track is null) return;
        RcRhythmTrackPart? trackPart = track.SelectedTrackPart;
        if (trackPart is null) return;

        // A null prompt is passed; a cancelled picker returns an empty value and ends the export.
        var pickedFolder = await DialogService.PickFolder(null);
        if (string.IsNullOrWhiteSpace(pickedFolder)) return;

        // The part index is the part's position within its own track's TrackParts list, and the
        // file is generated by that track.
        await trackPart.Track.GenerateMidiFile(pickedFolder, trackPart.Track.TrackParts.IndexOf(trackPart));
    }

    /// <summary>
    /// Exports MIDI
    /// </summary>
    private async void ExportMidi()
    {
        RcRhythmTrack? track = SelectedTrack;
        if (track is null) return;
        await track.GenerateMidiFile();
    }

    /// <summary>
    /// Import MIDI
    /// </summary>
    private async void ImportMidi()
    {
        // Asks for a MIDI file and continues only if the path is non-blank and the file exists.
        string prompt = LocalizationResourceManager.Instance.GetString("DRUMPAD_BROWSE_MIDI_DESCRIPTION");
        string? midiFile = await DialogService.PickMidiFileAsync(prompt);

        if (!string.IsNullOrWhiteSpace(midiFile) && File.Exists(midiFile))
        {
            // Opening the file briefly checks read permission up front. Only
            // UnauthorizedAccessException is handled here, as a notification; the stream is closed
            // at once.
            try
            {
                // Test if we can open the file
                using var fs = new FileStream(midiFile, FileMode.Open, FileAccess.Read);
            }
            catch (UnauthorizedAccessException)
            {
                _notificationService.SendNotificationMessage(
                    NotifyMessageLevel.Error,
                    "You do not have permission to read this MIDI file.",
                    null);
                return;
            }
            await ImportMidiFile(midiFile);
        }

    }

    /// <summary>
    /// Imports a MIDI file and adds it as a new track to the rhythm pattern.
    /// </summary>
    private async Task ImportMidiFile(string fileName)
    {
        // The file is parsed on a background thread; the collection is then updated on the main
        // thread, because Tracks is bound to the UI.
        RcRhythmTrack? newTrack = null;

        // Import on background thread
        await Task.Run(() =>
        {
            // Parse the MIDI file into a new RcRhythmTrack
            newTrack = RcMidiFileGenerator.ImportMidiTrack(fileName);
        });

        // A null result from the parser is the only failure case handled here, and it adds no
        // track.
        if (newTrack == null)
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, "Failed to import MIDI file.", null);
            return;
        }

        // Switch to main thread for collection update
        await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
        {
            AddTrackCommands(newTrack);

            // The new track is appended, so its number is Count + 1. The Add change then schedules
            // a debounced Save All.
            newTrack.TrackNo = Tracks.Count + 1;
            newTrack.IsDirty = true;
            Tracks.Add(newTrack);
            SelectedTrack = Tracks.Last();
        });
    }

    /// <summary>
    /// Passes the current file; when none is loaded, SyncPullRhythmFile asks for a target folder
    /// instead.
    /// </summary>
    private void SyncPull()
    {
        if (CanSync)
        {
            SyncPullRhythmFile(RhythmFileName);
        }
    }



    /// <summary>
    /// Passes the current file as the source; when none is loaded, SyncPushRhythmFile reports that
    /// a source is required.
    /// </summary>
    private void SyncPush()
    {
        if (CanSync)
        {
            SyncPushRhythmFile(RhythmFileName);
        }
    }

    /// <summary>
    /// Copies the looper's rhythm file over a local file and reloads the editor from the copy.
    /// Every failure ends in a notification, because this async void method lets nothing propagate.
    /// </summary>
    internal async void SyncPullRhythmFile(string? rhythmFileName)
    {
        try
        {
            if (!CanSync)
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, "Sync Pull requires a connected Looper Drive!", null);
                return;
            }

            // The source is always DATA/RHYTHM.RC0 under the drive's folder.
            string sourceRhythmFileName = Path.Combine(_hardwareConnectionService.LooperDriveFolderLocation, "DATA", "RHYTHM.RC0");
            if (!File.Exists(sourceRhythmFileName))
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, "Source Rhythm file not found! Sync Pull cancelled", null);
                return;
            }

            // With no target file, the user picks a folder and the target becomes RHYTHM.RC0
            // inside it.
            if (string.IsNullOrEmpty(rhythmFileName))
            {
                string prompt = LocalizationResourceManager.Instance.GetString("DRUMPAD_BROWSE_DESCRIPTION");
                string? targetDirectory = await DialogService.PickFolder(prompt);
                if (!string.IsNullOrWhiteSpace(targetDirectory) && Directory.Exists(targetDirectory))
                {
                    rhythmFileName = Path.Combine(targetDirectory, "RHYTHM.RC0");
                }
            }

            // Reached when the folder picker was cancelled or returned a directory that does not
            // exist.
            if (string.IsNullOrEmpty(rhythmFileName))
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Sync Pull requires either a target RHYTHM.RC0 or a target directory", null);
                return;
            }

            // Confirmation is asked only when an existing file would be overwritten.
            if (File.Exists(rhythmFileName))
            {
                bool blnConfirm =
                    await DialogService.DisplayAlert(
                        "Are you sure?",
                        $"This will overwrite all tracks in:{rhythmFileName}. Please Confirm {nameof(SyncPull)}",
                        LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_YES"),
                        LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_NO"),
                        false, true);
                if (!blnConfirm)
                {
                    _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Sync Pull cancelled", null);
                    return;
                }
            }

            // The paths are compared as plain strings, after the confirmation step.
            if (rhythmFileName == sourceRhythmFileName)
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, "Destination Rhythm file must be different than the source! Sync Pull cancelled", null);
                return;
            }

            // The copy overwrites the target, then Load rebuilds the tracks from it and makes it
            // the current RhythmFileName.
            File.Copy(sourceRhythmFileName, rhythmFileName, true);
            await Load(rhythmFileName);
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Sync Pull complete", null);
        }
        catch (Exception e)
        {
            // Every exception, including copy and load errors, ends here as an error notification.
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, "Sync Pull Rhythm file error: " + e.Message, e);
        }
    }

    /// <summary>
    /// Copies a local rhythm file onto the looper drive's DATA/RHYTHM.RC0; unlike Sync Pull, the
    /// editor is not reloaded.
    /// </summary>
    internal async void SyncPushRhythmFile(string sourceRhythmFileName)
    {
        try
        {
            if (!CanSync)
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, "Sync Push requires a connected Looper Drive!", null);
                return;
            }

            string destinationRhythmFileName = Path.Combine(_hardwareConnectionService.LooperDriveFolderLocation, "DATA", "RHYTHM.RC0");
            // A null or empty source stops here with an information message.
            if (string.IsNullOrEmpty(sourceRhythmFileName))
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Sync Push requires a source RHYTHM.RC0", null);
                return;
            }

            // Confirmation is asked only when the source exists; a missing source makes File.Copy
            // throw, which the catch reports.
            if (File.Exists(sourceRhythmFileName))
            {
                bool blnConfirm =
                    await DialogService.DisplayAlert(
                        "Are you sure?",
                        $"This will overwrite all custom drum tracks on your Looper. Please Confirm {nameof(SyncPush)}",
                        LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_YES"),
                        LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_NO"),
                        false,
                        true);
                if (!blnConfirm)
                {
                    _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Sync Push cancelled", null);
                    return;
                }
            }

            // The paths are compared as plain strings.
            if (sourceRhythmFileName == destinationRhythmFileName)
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, "Source Rhythm file must be different than the destination! Sync Push cancelled", null);
                return;
            }

            File.Copy(sourceRhythmFileName, destinationRhythmFileName, true);
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Sync Push complete", null);
        }
        catch (Exception e)
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, "Sync Push Rhythm file error: " + e.Message, e);
        }
    }

    /// <summary>
    /// Delete a track
    /// </summary>
    /// <param name="track"></param>
    private async void DeleteTrack(RcRhythmTrack? track)
    {
        // Deleting requires a loaded file on disk, even though this method only changes the
        // collection; the file is rewritten later by the debounced Save All.
        if (track == null || string.IsNullOrWhiteSpace(RhythmFileName) || !File.Exists(RhythmFileName)) return;
        try
        {
            // The localized text is formatted with the track number and trimmed name; the Yes and
            // No buttons are localized too.
            bool blnConfirm = await DialogService.DisplayAlert(LocalizationResourceManager.Instance.GetString("GENERAL_TERM_AREYOUSURE"), string.Format(LocalizationResourceManager.Instance.GetString("DRUMPAD_DELETE_DESCRIPTION"), track.TrackNo, track.TrackName.Trim()),
                LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_YES"), LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_NO"), false, true);
            if (!blnConfirm)
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Delete cancelled", null);
                return;
            }

            // Checked again because the collection may have changed while the dialog was awaited.
            if (track != null && Tracks.Contains(track)) // Ensure it's still in the collection
            {
                int index = Tracks.IndexOf(track); // Get index before removal
                // Remove raises a Remove change, which schedules a Save All. That save writes the
                // remaining tracks to slots 1..n and renumbers them.
                Tracks.Remove(track);
                track = null; // Prevents further access

                // Select next available track
                if (Tracks.Count > 0)
                {
                    // Keeps the same position, or the new last track. For example, deleting index
                    // 4 of 5 leaves 4 tracks, so Math.Min(4, 3) = 3 selects the new last track;
                    // deleting index 1 selects the track that moved into index 1.
                    index = Math.Min(index, Tracks.Count - 1); // Ensure valid index
                    SelectedTrack = Tracks[index];
                }
            }
        }
        catch (Exception e)
        {
            // Dialog and collection errors are only recorded, not shown.
            LastException = e;
        }
    }

    /// <summary>
    /// Runs on the main thread because it changes the UI-bound collection and the selection.
    /// </summary>
    private async void NewTrack()
    {
        await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
        {
            // Hard limit of 50, matching the 50 slots that SaveAllTracks writes.
            if (Tracks.Count >= maxTrackCount)
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, "Maximum number of tracks reached.", null);
                return;
            }

            // A separate, warning-only limit; the track is still added after the warning.
            if (Tracks.Count >= maxUsableTrackCount)
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, $"WARNING: Your looper will only allow you to select from the first {maxUsableTrackCount} tracks.", null);
            }

            // With a track selected, the new track starts as a copy of that track's TrackData;
            // otherwise it uses the parameterless constructor.
            RcRhythmTrack newTrack = SelectedTrack != null ? new RcRhythmTrack(SelectedTrack.TrackData) : new();
            newTrack.TrackNo = Tracks.Count + 1;
            // The default name contains the 1-based number, e.g. "New Track 4" when three tracks
            // exist.
            newTrack.TrackName = $"New Track {newTrack.TrackNo}";
            AddTrackCommands(newTrack);
            newTrack.IsDirty = true;
            // The Add change schedules a debounced Save All.
            Tracks.Add(newTrack);
            SelectedTrack = newTrack;
        });
    }

    /// <summary>
    /// Every track gets the editor's own command instances, so track-level buttons run the same
    /// handlers and share the same CanExecute state. CanSync is copied once here; later changes
    /// reach the tracks through the CanSync setter and UpdateTrackNames.
    /// </summary>
    private void AddTrackCommands(RcRhythmTrack newTrack)
    {
        newTrack.NewTrackCommand = NewTrackCommand;
        newTrack.ImportMidiCommand = ImportMidiCommand;
        newTrack.ExportMidiCommand = ExportMidiCommand;
        newTrack.ExportMidiPartCommand = ExportMidiPartCommand;
        newTrack.SaveTrackCommand = SaveTrackCommand;
        newTrack.DeleteTrackCommand = DeleteTrackCommand;
        newTrack.CopyTrackCommand = CopyTrackCommand;
        newTrack.PasteTrackCommand = PasteTrackCommand;
        newTrack.RenameTrackCommand = RenameTrackCommand;
        newTrack.ShiftTrackUpCommand = ShiftTrackUpCommand;
        newTrack.ShiftTrackDownCommand = ShiftTrackDownCommand;
        newTrack.SyncPullCommand = SyncPullCommand;
        newTrack.SyncPushCommand = SyncPushCommand;
        newTrack.CanSync = CanSync;
    }

    /// <summary>
    /// Save track to looper
    /// </summary>
    /// <param name="track"></param>
    public async void SaveTrack(RcRhythmTrack? track, bool warn = true)
    {
        // Patches one track's block inside the existing file without touching the other blocks. A
        // blank, missing or absent file makes it return silently.
        if (track == null || string.IsNullOrWhiteSpace(RhythmFileName) || !File.Exists(RhythmFileName)) return;
        try
        {
            if (warn)
            {
                // With no view model, demo mode counts as on, so saving is refused. Load calls
                // this with warn = false, which skips both the demo check and the confirmation.
                bool isDemoMode = CommonObjectService.ViewModel?.IsDemoMode ?? true;
                if (isDemoMode)
                {
                    _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, "Demo mode: Saving tracks is disabled.", null);
                    return;
                }

                bool blnConfirm = await DialogService.DisplayAlert(LocalizationResourceManager.Instance.GetString("GENERAL_TERM_AREYOUSURE"), string.Format(LocalizationResourceManager.Instance.GetString("DRUMPAD_SAVE_DESCRIPTION"), track.TrackNo, track.TrackName.Trim()),
                    LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_YES"), LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_NO"),
                    false,
                    true);

                if (!blnConfirm)
                {
                    _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Save cancelled", null);
                    return;
                }
            }

            // 1. Sync MIDI before saving
            if (track.IsDirty) track.TrackData = track.GetNewByteData(); else track.TrackData = track.OriginalTrackData;

            // 2. Get track index (0-based)
            int trackIndex = track.TrackNo - 1;
            // Offset of the track's block, from its 1-based TrackNo. For example, TrackNo 3 gives
            // 12 + 40184 * 2 = 80380.
            int offset = rhythmFileHeaderSize + (rhythmFileTrackSize * trackIndex);

            // 3. Read entire file as byte[]
            var fullFile = File.ReadAllBytes(RhythmFileName);
            // The file must already contain the whole block. For example, a file with 3 blocks is
            // 12 + 120552 = 120564 bytes, and TrackNo 4 starts at 120564, so it throws; the
            // exception is caught and recorded.
            if (offset + track.TrackData.Length > fullFile.Length)
            {
                throw new InvalidOperationException("Track offset exceeds file size.");
            }

            // 4. Patch in track data
            Array.Copy(track.TrackData, 0, fullFile, offset, track.TrackData.Length);

            // 5. Write patched file back to disk
            File.WriteAllBytes(RhythmFileName, fullFile);

            // 6. Update UI state
            track.OnSaved();  // mark as saved

            // 7. Update names
            await UpdateTrackNames();
        }
        catch (Exception ex)
        {
            // Read, write and range errors are only stored in LastException; no notification is
            // sent.
            LastException = ex;
        }
    }

    /// <summary>
    /// Rebuilds the whole file from the current track order instead of patching blocks, so deletes
    /// and moves are written too.
    /// </summary>
    public async void SaveAllTracks()
    {
        try
        {

            // Without an existing file there is nothing to rebuild.
            if (string.IsNullOrWhiteSpace(RhythmFileName) || !File.Exists(RhythmFileName)) return;

            // Runs on the main thread so Tracks is not changed by the UI while it is read.
            await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
            {
                const int fixedPatternCount = 50;
                // The output is always 12 + 50 * 40184 = 2,009,212 bytes; unused slots stay zero,
                // and Load skips them as unnamed blocks.
                int expectedTrackDataSize = rhythmFileHeaderSize + (fixedPatternCount * rhythmFileTrackSize);

                // Create buffer with header + 50 tracks
                byte[] fullFile = new byte[expectedTrackDataSize];

                // 1. Update header track count
                UpdateTrackCountInHeader();

                // 2. Copy header into the fullFile buffer
                if (HeaderData?.Length == rhythmFileHeaderSize)
                    Array.Copy(HeaderData, 0, fullFile, 0, rhythmFileHeaderSize);

                // 3. Copy each track into position at offset rhythmFileHeaderSize + i * rhythmFileTrackSize
                for (int i = 0; i < Tracks.Count && i < fixedPatternCount; i++)
                {
                    // Tracks after the 50th are not written.
                    var track = Tracks[i];
                    // Renumbers each track to its slot as the file is written.
                    track.TrackNo = i + 1; // 1-based index
                    // Uses OriginalTrackData rather than TrackData or GetNewByteData. A null block
                    // or a size other than 40184 throws before anything reaches disk, so the whole
                    // write is abandoned.
                    byte[] trackData = track.OriginalTrackData;
                    if (trackData == null || trackData.Length != rhythmFileTrackSize)
                        throw new InvalidOperationException($"Track {track.TrackName} does not match expected size.");

                    // Slot offset: for example, i = 1 gives 12 + 40184 = 40196.
                    int offset = rhythmFileHeaderSize + (i * rhythmFileTrackSize);
                    Array.Copy(trackData, 0, fullFile, offset, trackData.Length);
                }

                // 4. Write to disk
                File.WriteAllBytes(RhythmFileName, fullFile);

                // 5. Update track name list
                UpdateTrackNames();
            });
        }
        catch (Exception exception)
        {
            // Size errors and I/O errors are only recorded in LastException.
            LastException = exception;
        }
    }

    /// <summary>
    /// Update track names collection that is bound to the user ddl as well as to observable collection.
    /// </summary>
    /// <returns></returns>
    public async Task UpdateTrackNames()
    {
        // Rebuilds TrackNames from Tracks in order, renumbers TrackNo from 1 and copies the
        // current CanSync value to each track.
        TrackNames.Clear();
        if (Tracks is null || Tracks.Count == 0) return;

        for (int i = 0; i < Tracks.Count; i++)
        {
            RcRhythmTrack track = Tracks[i];
            track.TrackNo = i + 1;
            TrackNames.Add(track.TrackName.Trim());
            track.CanSync = _canSync;
        }

        try
        {
            // Also publishes the names to the shared view model and asks the connected drive's
            // selected memory to refresh its user rhythm patterns; failures are recorded, not
            // shown.
            CommonObjectService.ViewModel.UserRhythmPatterns = TrackNames.ToList();
            var rcFile = CommonObjectService.ConnectedDrive?.SelectedMemoryLocation;

            if (rcFile != null)
            {
                await rcFile.RefreshUserRhythmPatterns();
            }
        }
        catch (Exception e)
        {
            LastException = e;
        }
    }

    /// <summary>
    /// Loads the picked file only if it exists; a cancelled picker does nothing.
    /// </summary>
    private async void BrowseForFile()
    {
        string prompt = LocalizationResourceManager.Instance.GetString("DRUMPAD_BROWSE_DESCRIPTION");
        string? rhythmFile = await DialogService.PickRc0FileAsync(prompt);

        if (!string.IsNullOrWhiteSpace(rhythmFile) && File.Exists(rhythmFile))
        {
            await Load(rhythmFile);
        }
    }

    /// <summary>
    /// Show file information dialog
    /// </summary>
    private async void ShowFileInfo()
    {
        // Checked here as well as in CanExecute, because the file can disappear after the button
        // was enabled.
        if (string.IsNullOrWhiteSpace(RhythmFileName) || !File.Exists(RhythmFileName))
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, "No rhythm file is currently loaded.", null);
            return;
        }

        try
        {
            var fileInfo = new FileInfo(RhythmFileName);
            // Size in MiB, rounded to 2 places: a 2,009,212-byte file shows as 1.92 MB.
            double fileSizeMB = Math.Round(fileInfo.Length / 1024.0 / 1024.0, 2);
            string fileName = Path.GetFileName(RhythmFileName);
            string location = Path.GetDirectoryName(RhythmFileName);
            string lastModified = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");

            // The dialog content is built in code: labels for the name, size, track count and
            // modification time, and a read-only entry for the folder path.
            VerticalStackLayout dialogContent = new()
            {
                Padding = 20,
                Spacing = 12,
                Children =
                {
                    new Label { Text = $"File: {fileName}", TextColor = Colors.GhostWhite, FontFamily = "Roboto-Regular", FontSize = 14 },
                    new Label { Text = "Location:", TextColor = Colors.GhostWhite, FontFamily = "Roboto-Regular", FontSize = 14 },
                    new Entry { Text = location, IsReadOnly = true, FontFamily = "Roboto-Regular", FontSize = 12, TextColor = Color.FromArgb("#49454E"), BackgroundColor = Color.FromArgb("#F5F5F5"), Margin = new Thickness(0, -8, 0, 0) },
                    new Label { Text = $"Size: {fileSizeMB} MB", TextColor = Colors.GhostWhite, FontFamily = "Roboto-Regular", FontSize = 14 },
                    new Label { Text = $"Tracks: {Tracks?.Count}", TextColor = Colors.GhostWhite, FontFamily = "Roboto-Regular", FontSize = 14 },
                    new Label { Text = $"Last Modified: {lastModified}", TextColor = Colors.GhostWhite, FontFamily = "Roboto-Regular", FontSize = 14 },
                }
            };

            var popup = new ContentDialog
            {
                ShowFooter = true,
                ShowAcceptButton = false,
                ShowDeclineButton = true,
                DeclineButtonText = "Close",
                WidthRequest = 500,
                HeightRequest = 300,
                HeaderTitle = $"Rhythm File Information",
                DialogContent = dialogContent
            };

            // Waits until the user closes the popup.
            await DialogService.ShowPopupAsync(popup);
        }
        catch (Exception ex)
        {
            // Errors while building or showing the dialog become error notifications.
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, $"Error showing file info: {ex.Message}", null);
        }
    }

    #endregion Commands

    #region Public Properties

    /// <summary>
    /// Currently selected track
    /// </summary>
    public RcRhythmTrack? SelectedTrack
    {
        // The setter commits the old track's part edits, switches tracks, updates the MIDI player
        // and commands, and stops playback in the finally block on every assignment.
        get => _selectedTrack;
        set
        {
            try
            {
                // Null is ignored, so the selection cannot be cleared through this setter; the
                // finally block still stops MIDI.
                if (value == null) return;

                // The first selection after a load sends no notification.
                bool wasFirstSelection = _selectedTrack == null;

                // Selecting the same track again only stops MIDI.
                if (_selectedTrack != value)
                {
                    // Commit last part (only works while still selected)
                    _selectedTrack?.CommitPartEdits();

                    // The field changes only after the old track's edits have been committed.
                    _selectedTrack = value;
                    OnPropertyChanged(nameof(SelectedTrack));

                    // Notify MIDI helper to update player for new track
                    try
                    {
                        // The call is not awaited, so this catch covers only exceptions thrown
                        // before it returns.
                        MidiHelper.OnTrackSoundFontChangedAsync(_selectedTrack);
                    }
                    catch
                    {
                        // Ignore MIDI update errors during track selection
                    }

                    // IMPORTANT: Do NOT call CommitPartEdits here!

                    if (_selectedTrack != null && _selectedTrack.SelectedTrackPart == null)
                        _selectedTrack.SelectedTrackPart = _selectedTrack.TrackParts[0];

                    // The line above defaults to the first part, which requires TrackParts to be
                    // non-empty. The track then refreshes its details and its part's command
                    // states.
                    if (_selectedTrack != null && _selectedTrack.SelectedTrackPart != null)
                    {
                        _selectedTrack.UpdateTrackDetails();
                        _selectedTrack.SelectedTrackPart.UpdateCommandsNotifyCanExecute();
                    }

                    (PlaySelectedTrackCommand as Command)?.ChangeCanExecute();
                    (ExportMidiCommand as Command)?.ChangeCanExecute();

                    // Each later selection is announced with the track's string form.
                    if (!wasFirstSelection)
                        _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, $"Selected Track: {_selectedTrack}", null);
                }
            }
            catch (Exception ex)
            {
                // Errors are shown as notifications.
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, ex.Message, null);
            }
            finally
            {
                // Runs whether or not the selection changed or failed.
                StopMidi();
            }
        }
    }

    /// <summary>
    /// MIDI stop errors are recorded rather than thrown, because this runs inside the SelectedTrack
    /// setter's finally block.
    /// </summary>
    private void StopMidi()
    {
        try
        {
            MidiHelper.StopMidi();
        }
        catch (Exception e)
        {
            LastException = e;
        }
    }

    /// <summary>
    /// Header information - often a track version
    /// </summary>
    public string? HeaderText
    {
        // Load writes the _headerText field directly, so loading raises no HeaderText change.
        get => _headerText;
        set
        {
            _headerText = value;
            OnPropertyChanged(nameof(HeaderText));
        }
    }

    /// <summary>
    /// Header data - 12 bytes; bytes 8-11 hold the total size of the track data (track count * track size)
    /// </summary>
    public byte[]? HeaderData { get; set; }

    /// <summary>
    /// Both limits are 50; NewTrack uses them for its error and its warning.
    /// </summary>
    private int maxTrackCount = 50;
    private int maxUsableTrackCount = 50;
    /// <summary>
    /// List of track names from rhythm tracks - calculated
    /// </summary>
    private ObservableCollection<string>? _trackNames = new();
    /// <summary>
    /// List of tracks - set this to load a custom rhythm file in to the UI
    /// </summary>
    private ObservableCollection<RcRhythmTrack>? _tracks = new();

    /// <summary>
    /// The setter replaces the collection; UpdateTrackNames and Load only clear and refill the
    /// current one.
    /// </summary>
    public ObservableCollection<string>? TrackNames
    {
        get => _trackNames;
        set
        {
            _trackNames = value;
            OnPropertyChanged(nameof(TrackNames));
        }
    }

    /// <summary>
    /// The setter moves the CollectionChanged handler from the old collection to the new one, so
    /// auto-save always watches the collection the UI shows.
    /// </summary>
    public ObservableCollection<RcRhythmTrack>? Tracks
    {
        get => _tracks;
        set
        {
            if (_tracks != value)
            {
                // Unsubscribe from old collection
                if (_tracks != null)
                    _tracks.CollectionChanged -= Tracks_CollectionChanged;

                _tracks = value;

                // Subscribe to new collection
                if (_tracks != null)
                    _tracks.CollectionChanged += Tracks_CollectionChanged;

                OnPropertyChanged(nameof(Tracks)); // Notify UI
            }
        }
    }

    /// <summary>
    /// Filled by InitializeMidiDevices; when no devices are found it holds a single placeholder
    /// entry.
    /// </summary>
    private ObservableCollection<MidiDeviceInfo> _availableMidiDevices = new();
    public ObservableCollection<MidiDeviceInfo> AvailableMidiDevices
    {
        get => _availableMidiDevices;
        set
        {
            _availableMidiDevices = value;
            OnPropertyChanged(nameof(AvailableMidiDevices));
        }
    }

    /// <summary>
    /// The value is stored first and reset to null if it is unavailable or fails to connect. Each
    /// failure path raises PropertyChanged and returns before the play command is refreshed.
    /// </summary>
    public MidiDeviceInfo? SelectedRhythmMidiDevice
    {
        get => _selectedRhythmMidiDevice;
        set
        {
            _selectedRhythmMidiDevice = value;
            if (value != null)
            {
                // Check if device is available before trying to select it
                if ((value.DeviceId == -1 || !value.IsAvailable) && !value.IsInternal)
                {
                    _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, $"Cannot select '{value.Name}' - device not available", null);
                    _selectedRhythmMidiDevice = null;
                    OnPropertyChanged(nameof(SelectedRhythmMidiDevice));
                    return;
                }

                // Only a successful connection is saved as the preferred device in preferences.
                var blnConnected = MidiHelper.SetRhythmMidiDevice(value.DeviceId);
                if (blnConnected)
                {
                    // Save the selected device to preferences
                    _midiDeviceService.SetSelectedRhythmDevice(value);
                    _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, $"Connected to MIDI device '{value.Name}'", null);
                }
                else
                {
                    // An error message containing "already in use" gets its own notification; any
                    // other error is shown as is.
                    string errorMessage = MidiHelper.LastException?.Message ?? "Unknown error";
                    if (errorMessage.Contains("already in use"))
                    {
                        _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, $"Cannot connect to '{value.Name}' - device is already in use by another application", null);
                    }
                    else
                    {
                        _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, $"Failed to connect to MIDI device '{value.Name}': {errorMessage}", null);
                    }
                    _selectedRhythmMidiDevice = null;
                    OnPropertyChanged(nameof(SelectedRhythmMidiDevice));
                    return;
                }
            }
            (PlaySelectedTrackCommand as Command)?.ChangeCanExecute();
            OnPropertyChanged(nameof(SelectedRhythmMidiDevice));

            // Notify all tracks that SelectedRhythmMidiDevice has changed
            if (_selectedRhythmMidiDevice != null)
            {
                // Each track shows sound fonts only for an internal device; clearing the device
                // leaves the tracks' flags unchanged.
                foreach (var track in Tracks)
                {
                    track.ShowSoundFonts = _selectedRhythmMidiDevice.IsInternal;
                }
            }
        }
    }

    /// <summary>
    /// Replace, which paste uses, is not in the list, so it does not trigger a save.
    /// </summary>
    private void Tracks_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Load keeps IsInitialized false while it clears and refills Tracks, so loading never
        // schedules a save.
        if (!IsInitialized) return;

        if (e.Action == NotifyCollectionChangedAction.Add ||
            e.Action == NotifyCollectionChangedAction.Remove ||
            e.Action == NotifyCollectionChangedAction.Move ||
            e.Action == NotifyCollectionChangedAction.Reset)
        {

            DebounceSaveAllTracks();
        }
    }

    /// <summary>
    /// IsLoaded and IsInitialized are set false at the start of Load and true only after a
    /// successful load; IsInitialized also gates auto-save.
    /// </summary>
    private bool _isLoaded;
    private bool _isInitialized;

    public bool IsLoaded
    {
        get => _isLoaded;
        set
        {
            _isLoaded = value;
            OnPropertyChanged(nameof(IsLoaded));
        }
    }

    public bool IsInitialized
    {
        get => _isInitialized;
        set
        {
            _isInitialized = value;
            OnPropertyChanged(nameof(IsInitialized));
        }
    }

    /// <summary>
    /// The getter counts as demo mode when no view model exists. The setter discards the value and
    /// only raises PropertyChanged, so bindings read the getter again.
    /// </summary>
    public bool IsDemoMode
    {
        get
        {
            var vm = CommonObjectService.ViewModel;
            return vm?.IsDemoMode ?? true;
        }
        set => OnPropertyChanged(nameof(IsDemoMode));
    }

    /// <summary>
    /// Setting it also refreshes ShowFileInfoCommand, whose CanExecute depends on this path.
    /// </summary>
    public string? RhythmFileName
    {
        get
        {
            return _rhythmFileName;
        }
        set
        {
            _rhythmFileName = value;
            OnPropertyChanged(nameof(RhythmFileName));
            (ShowFileInfoCommand as Command)?.ChangeCanExecute();
        }
    }

    /// <summary>
    /// Loads a rhythm file and creates a track for every named track block
    /// </summary>
    public async Task Load(string? rhythmFile = null)
    {
        // The whole load runs on the thread pool. Any exception, including one from a file shorter
        // than the 12-byte header, is stored in LastException.
        await Task.Run(() =>
        {
            try
            {
                // Both flags go false first, so the clears and adds below neither look loaded nor
                // trigger auto-save.
                IsLoaded = false;
                IsInitialized = false;

                TrackNames.Clear();
                Tracks.Clear();

                // A blank argument falls back to the connected drive's rhythm file; a given path
                // wins. If neither applies, the previous RhythmFileName stays.
                if (string.IsNullOrWhiteSpace(rhythmFile) && _hardwareConnectionService.ConnectedDrive.HasRhythmFile)
                {
                    RhythmFileName = _hardwareConnectionService.ConnectedDrive.RhythmFileName;
                }
                else if (!string.IsNullOrWhiteSpace(rhythmFile))
                {
                    RhythmFileName = rhythmFile;
                }

                // Without an existing file the editor stays empty and unloaded.
                if (string.IsNullOrWhiteSpace(RhythmFileName) || !File.Exists(RhythmFileName))
                {
                    return;
                }

                byte[] allBytes = File.ReadAllBytes(RhythmFileName);
                // An empty file is recorded as an error, and the editor stays unloaded.
                if (allBytes.Length == 0)
                {
                    LastException = new Exception("rhythm.rc0 file is empty?");
                    return;
                }

                // Extract header
                HeaderData = new byte[rhythmFileHeaderSize];
                Array.Copy(allBytes, 0, HeaderData, 0, rhythmFileHeaderSize);
                // Only printable ASCII from 0x20 to 0x7E is kept for display.
                _headerText = Encoding.ASCII.GetString(HeaderData);
                _headerText = Regex.Replace(_headerText, @"[^\u0020-\u007E]", "");

                // Split the bytes after the header into track blocks; a short last block is padded with zeros
                int trackDataLength = allBytes.Length - rhythmFileHeaderSize;
                // Rounds up so a partial last block is still read. For example, a 100,000-byte
                // file has 99,988 data bytes, so Ceiling(2.488) = 3 blocks; the third starts at
                // 80380 and copies min(40184, 19620) = 19620 bytes.
                int trackBlockCount = (int)Math.Ceiling((double)trackDataLength / rhythmFileTrackSize);

                for (int i = 0; i < trackBlockCount; i++)
                {
                    int offset = rhythmFileHeaderSize + (i * rhythmFileTrackSize);
                    // Limits the copy to the bytes left in the file; the rest of trackData stays
                    // zero.
                    int bytesToCopy = Math.Min(rhythmFileTrackSize, allBytes.Length - offset);

                    byte[] trackData = new byte[rhythmFileTrackSize];
                    Array.Copy(allBytes, offset, trackData, 0, bytesToCopy);

                    byte[] nameData = new byte[rhythmFileTrackNameSize];
                    Array.Copy(trackData, 0, nameData, 0, rhythmFileTrackNameSize);
                    string trackName = Encoding.ASCII.GetString(nameData);
                    // The name is filtered the same way as the header, so a block whose name bytes
                    // are all non-printable counts as unnamed.
                    trackName = Regex.Replace(trackName, @"[^\u0020-\u007E]", ""); // Clean name

                    // Skip blocks without a track name
                    if (string.IsNullOrWhiteSpace(trackName)) continue;

                    // TrackNames grows alongside Tracks, so both lists keep the same order.
                    TrackNames.Add(trackName.Trim());
                    var track = new RcRhythmTrack(trackData);
                    AddTrackCommands(track);
                    // Numbered by position among kept tracks, so skipped blocks leave no gaps.
                    track.TrackNo = Tracks.Count + 1;
                    Tracks.Add(track);
                    // Marked initialized and clean after it is added, so building the track does
                    // not count as an edit.
                    track.IsInitialized = true;
                    track.IsDirty = false;
                    // When the track reports SaveRequired, the flag is cleared, the track is
                    // marked dirty and saved at once with no prompt, so SaveTrack writes
                    // GetNewByteData into the track's block.
                    if (track.SaveRequired)
                    {
                        track.SaveRequired = false;
                        track.IsDirty = true;
                        SaveTrack(track, false);
                    }
                }

                // Verify track count matches header
                int headerTrackCount = ReadTrackCountFromHeader(HeaderData);
                // A header size that does not match the kept tracks is rewritten in place,
                // touching only the first 12 bytes. For example, with 3 named tracks, bytes 8-11
                // become 3 * 40184 = 120552.
                if (headerTrackCount != Tracks.Count)
                {
                    _notificationService.SendNotificationMessage(
                        NotifyMessageLevel.Information,
                        $"Rhythm file header track count ({headerTrackCount}) does not match actual track count ({Tracks.Count}). Applying correct value.",
                        null);
                    // Automatically update the header to match actual count
                    UpdateTrackCountInHeader();
                    // Save the corrected header back to the file
                    WriteHeaderToRhythmFile(RhythmFileName, HeaderData);
                }

                // Auto-select first track
                if (Tracks.Any())
                    SelectedTrack = Tracks[0];

                // Set last, so only changes made after the load schedule auto-saves.
                IsInitialized = true;
                IsLoaded = true;
            }
            catch (Exception ex)
            {
                // Any failure leaves IsLoaded false and is recorded.
                LastException = ex;
            }
        });
    }

    /// <summary>
    /// Reads the track count from the rhythm file header (bytes 8-11).
    /// Returns 0 if the stored size is not a positive multiple of the track size.
    /// </summary>
    public static int ReadTrackCountFromHeader(byte[] headerData)
    {
        // Null or fewer than 12 bytes is an argument error rather than a count of 0.
        if (headerData == null || headerData.Length < rhythmFileHeaderSize)
            throw new ArgumentException("Header data must be at least 12 bytes.");

        // Read in the machine's byte order. For example, 120552 gives 3 tracks, while 100000 (not
        // a multiple of 40184) or 0 gives 0.
        int trackBytes = BitConverter.ToInt32(headerData, 8);
        
        // Validate: must be positive and multiple of track size
        if (trackBytes <= 0 || trackBytes % rhythmFileTrackSize != 0)
        {
            return 0;
        }
        
        return trackBytes / rhythmFileTrackSize;
    }

    /// <summary>
    /// Updates the track count in the rhythm file header to match the current number of tracks.
    /// </summary>
    private void UpdateTrackCountInHeader()
    {
        // Requires HeaderData to be non-null and at least 12 bytes; it changes only bytes 8-11,
        // not the file on disk.
        int trackCount = Tracks.Count;
        int byteCount = trackCount * rhythmFileTrackSize;

        // Always stored little-endian: bytes are reversed on big-endian machines.
        byte[] bytes = BitConverter.GetBytes(byteCount);
        if (!BitConverter.IsLittleEndian)
            Array.Reverse(bytes);

        Buffer.BlockCopy(bytes, 0, HeaderData, 8, 4);
    }

    /// <summary>
    /// Writes the header data back to the rhythm file at offset 0.
    /// </summary>
    public static void WriteHeaderToRhythmFile(string rhythmFileName, byte[] headerData)
    {
        // Exactly 12 bytes are required. Only the start of the file is overwritten, and the rest
        // stays as it was.
        if (headerData == null || headerData.Length != rhythmFileHeaderSize)
            throw new ArgumentException("Header data must be exactly 12 bytes.");

        // FileMode.Open needs an existing file, and FileShare.None blocks other access while the
        // header is written.
        using var fs = new FileStream(rhythmFileName, FileMode.Open, FileAccess.Write, FileShare.None);
        fs.Seek(0, SeekOrigin.Begin);
        fs.Write(headerData, 0, headerData.Length);
    }
    #endregion Public Properties
    #region Drum Pad

    /// <summary>
    /// Creates the drum pad window once, bound to the shared view model, then reopens it if it was
    /// closed and brings it to the front.
    /// </summary>
    public void ShowDrumPad()
    {
        if (drumPadWindow == null)
        {
            var contentPage = new ContentPage
            {
                Content = new DrumPadPage()
            };
            contentPage.BindingContext = CommonObjectService.ViewModel;
            drumPadWindow = new Window(contentPage);
            drumPadWindow.Title = contentPage.Title;
        }

        // A window closed earlier is no longer in Windows, so the same instance is opened again.
        if (Application.Current?.Windows.Contains(drumPadWindow) != true)
            Application.Current?.OpenWindow(drumPadWindow);

        Application.Current?.ActivateWindow(drumPadWindow);
    }

    /// <summary>
    /// Closes the window only if it is open; the instance is kept for reuse by ShowDrumPad.
    /// </summary>
    public void CloseDrumPad()
    {
        if (drumPadWindow != null)
        {
            if (Application.Current?.Windows.Contains(drumPadWindow) == true)
                Application.Current?.CloseWindow(drumPadWindow);
        }
    }

    private Window? drumPadWindow;

    /// <summary>
    /// Static, so a copied track part can be pasted into any track, in any editor instance.
    /// </summary>
    public static RcRhythmTrackPart? CopiedTrackPart { get; set; }

    private bool _canSync;
    /// <summary>
    /// On a change, the setter copies the value to every loaded track, then raises PropertyChanged.
    /// </summary>
    public bool CanSync
    {
        get => _canSync;
        set
        {
            if (_canSync != value)
            {
                _canSync = value;
                foreach (var track in Tracks)
                {
                    track.CanSync = _canSync;
                }
                OnPropertyChanged(nameof(CanSync));
            }
        }
    }

    #endregion Drum Pad

    #region Audio Device Management

    /// <summary>
    /// Fills the device list from the service, then restores a default device. The choice tries, in
    /// order: the saved device by name and ID, the saved device by name alone, the first device
    /// marked as an RC device, and the first device.
    /// </summary>
    private void InitializeMidiDevices()
    {
        try
        {
            // Get MIDI devices from the service
            var midiDevices = _midiDeviceService.GetAvailableOutputDevices();

            AvailableMidiDevices.Clear();

            // The placeholder keeps the picker non-empty. Its DeviceId of -1 and IsAvailable of
            // false make the SelectedRhythmMidiDevice setter reject it.
            if (midiDevices == null || midiDevices.Count == 0)
            {
                AvailableMidiDevices.Add(new MidiDeviceInfo
                {
                    DeviceId = -1,
                    Name = "No MIDI devices found - check system audio settings",
                    IsRcDevice = false,
                    IsAvailable = false
                });
            }
            else
            {
                // Add devices to the observable collection
                foreach (var device in midiDevices)
                {
                    AvailableMidiDevices.Add(device);
                }
            }

            // Notify UI that the collection changed
            OnPropertyChanged(nameof(AvailableMidiDevices));

            // Restore previously selected device from preferences
            var savedDevice = _midiDeviceService.GetSelectedRhythmDevice();
            // Names are compared ignoring case.
            MidiDeviceInfo? defaultDevice = null;

            if (savedDevice != null)
            {
                // Try to restore the saved device by name and ID
                defaultDevice = AvailableMidiDevices.FirstOrDefault(d =>
                    d.Name.Equals(savedDevice.Name, StringComparison.OrdinalIgnoreCase) && d.DeviceId == savedDevice.DeviceId);

                if (defaultDevice == null)
                {
                    // Fallback: try to find by name only (device ID might have changed)
                    defaultDevice = AvailableMidiDevices.FirstOrDefault(d =>
                        d.Name.Equals(savedDevice.Name, StringComparison.OrdinalIgnoreCase));
                }
            }

            // If no saved device found, fallback to RC device or first available device
            if (defaultDevice == null && AvailableMidiDevices.Any())
            {
                // First() cannot fail here, because Any() was checked and the list is never empty
                // after the steps above.
                defaultDevice = AvailableMidiDevices.FirstOrDefault(d => d.IsRcDevice) ?? AvailableMidiDevices.First();
            }

            if (defaultDevice != null)
            {
                // Selection goes through the setter, which connects the device and may set it back
                // to null with a notification.
                SelectedRhythmMidiDevice = defaultDevice;
            }
        }
        catch (Exception ex)
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, $"Could not initialize MIDI devices: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Clears the saved MIDI device preference
    /// </summary>
    public void ClearSavedMidiDevice()
    {
        // Overwrites the saved preference with an entry that has an empty name and DeviceId -1;
        // errors are ignored.
        try
        {
            // Create a dummy device info with empty values to reset preferences
            var clearDevice = new MidiDeviceInfo
            {
                DeviceId = -1,
                Name = string.Empty,
                IsRcDevice = false
            };

            // Set this in preferences to clear the saved device
            _midiDeviceService.SetSelectedRhythmDevice(clearDevice);
        }
        catch (Exception)
        {
            // Silent fail - this is just preference clearing
        }
    }

    /// <summary>
    /// Clear current selection and refresh MIDI device list from the service
    /// </summary>
    public void RefreshMidiDevices()
    {
        // Clearing first goes through the setter with null, which refreshes the play command and
        // raises PropertyChanged before the list is rebuilt.
        try
        {
            // Clear the current selection
            SelectedRhythmMidiDevice = null;

            InitializeMidiDevices();
            // The count includes the placeholder entry when no devices were found.
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, $"MIDI device list refreshed - found {AvailableMidiDevices.Count} devices", null);
        }
        catch (Exception ex)
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, $"Error refreshing MIDI devices: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Checks the track and device again, because they can change after the command was enabled,
    /// then sends the track to MidiHelper and reports completion or errors.
    /// </summary>
    private async Task PlaySelectedTrack()
    {
        if (SelectedTrack == null)
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, "No rhythm track selected", null);
            return;
        }

        if (SelectedRhythmMidiDevice == null)
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, "No MIDI device selected", null);
            return;
        }

        try
        {
            Console.WriteLine($"*** PLAY TRACK: Playing '{SelectedTrack.TrackName}' to '{SelectedRhythmMidiDevice.Name}' ***");
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, $"Playing '{SelectedTrack.TrackName}' to '{SelectedRhythmMidiDevice.Name}'", null);

            // Play the track
            await MidiHelper.PlayRhythmAsync(SelectedTrack);

            _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Playback completed", null);
        }
        catch (Exception ex)
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, $"Error playing rhythm track: {ex.Message}", null);
        }
    }

    #endregion

    #region Event Handlers
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling member's name when no name is passed.
    /// </summary>
    public void OnPropertyChanged([CallerMemberName] string name = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// With changes at 0, 0.5 and 1.0 seconds, each change disposes the pending timer, so only one
    /// save runs, at 2.5 seconds.
    /// </summary>
    private void DebounceSaveAllTracks()
    {
        // Each change restarts the wait, so a burst of changes is saved once.
        _saveDebounceTimer?.Dispose();
        _saveDebounceTimer = new System.Timers.Timer(_debounceDelay) { AutoReset = false };
        // AutoReset is false, so each timer fires at most once.
        _saveDebounceTimer.Elapsed += SaveDebounceTimer_Elapsed;
        _saveDebounceTimer.Start();
    }

    /// <summary>
    /// Runs on a timer thread. The field is cleared before SaveAllTracks is dispatched to the UI
    /// thread, which the collection and file write need.
    /// </summary>
    private void SaveDebounceTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        _saveDebounceTimer?.Stop();
        _saveDebounceTimer?.Dispose();
        _saveDebounceTimer = null;

        Application.Current?.Dispatcher.Dispatch(SaveAllTracks);
    }
    #endregion Event Handlers
}
