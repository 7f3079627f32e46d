/*
 * Represents a connected looper drive. It checks the folder layout and probes the mount for reads
 * and writes, then loads the system, editor and rhythm files and each memory file that loads
 * without error into observable collections, and selects a starting memory. Connect runs
 * ValidatePaths, CleanUp, ClearMemoryLocations, GetMemoryLocations and a recursive size scan in
 * that order, and records failures in LastException, whose setter also logs them. Reordering,
 * pasting and resetting work on MemoryCollection, whose index order is the memory order, and
 * rewrite the matching files in the DATA and WAVE folders. Property changes are raised on the main
 * thread, and several values are mirrored into the shared view model held by CommonObjectService.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using RC600_Editor.RCDrummer.Classes;
using RC600_Editor.Services;
using Application = Microsoft.Maui.Controls.Application;
using Directory = System.IO.Directory;


namespace RC600_Editor.Classes;

public sealed class RcDrive : INotifyPropertyChanged
{
    #region internals and externals
    /// <summary>
    /// Cached note for the ROOT location. The EditorNote getter fills it from the editor file when
    /// it is blank, and GetMemoryLocations sets it to null so the next read comes from the newly
    /// loaded file.
    /// </summary>
    private string _editorNote;
    private string _hardwareName;
    private string _hardwareRevision;
    private bool _hasEditorFile;
    private bool _hasSystemFile;
    private bool _hasRhythmFile;
    private bool _is505;
    private bool _is600;
    private Exception _lastException;
    /// <summary>
    /// Ordered list of memories that selection, reordering and replacement index into. The position
    /// in this list is the memory's zero-based slot. The getter creates it on first access, so it
    /// is never null when read through the property.
    /// </summary>
    private ObservableCollection<RcFile> _memoryCollection;
    /// <summary>
    /// Flat list of the loaded memories. GetMemoryLocations fills it first and then copies it into
    /// MemoryCollection, and the private ReplaceMemory rebuilds it from MemoryCollection so both
    /// lists hold the same entries.
    /// </summary>
    private ObservableCollection<RcFile> _memoryList = [];
    /// <summary>
    /// Dispatcher timer for delayed notifications. It is null while no delayed message is pending,
    /// and MessageTimerTick sets it back to null after it fires.
    /// </summary>
    private IDispatcherTimer _messageTimer;
    private RcFile _selectedMemoryLocation;
    private RcFile _systemFile;
    /// <summary>
    /// Both services are null when the parameterless constructor is used. A null
    /// _hardwareConnectionService makes several setters push their values into
    /// CommonObjectService.ViewModel.
    /// </summary>
    private readonly INotificationService _notificationService;
    private readonly IHardwareConnectionService _hardwareConnectionService;
    #endregion

    #region constructors
    /// <summary>
    /// Reads the hardware name and view mode from the shared view model. The name falls back to
    /// RC-600 when the view model or its name is null. The name is written to the field and not
    /// through HardwareName, so Is505 and Is600 stay false until HardwareName is set again.
    /// </summary>
    public RcDrive()
    {
        _hardwareName = CommonObjectService.ViewModel?.HardwareName ?? "RC-600";
        _isTaskView = CommonObjectService.ViewModel.IsTaskView;
        // The two view flags are kept opposite each other, both here and in their setters.
        _isStandardView = !_isTaskView;
    }

    /// <summary>
    /// Service-backed constructor. It takes the hardware name from the connection service, falling
    /// back to RC-600. The view flags keep their defaults: standard view is on and task view is
    /// off.
    /// </summary>
    public RcDrive(INotificationService notificationService, IHardwareConnectionService hardwareConnectionService)
    {
        _notificationService = notificationService;
        _hardwareConnectionService = hardwareConnectionService;
        // The name goes straight into the field, so no change notification is raised and Is505 and
        // Is600 are not derived from it here.
        _hardwareName = _hardwareConnectionService?.HardwareName ?? "RC-600";
    }
    #endregion

    #region public properties

    public List<string> CollapsedSections { get; internal set; } = [];
    public string DataFolderPath { get; set; }
    /// <summary>
    /// Total drive size in gigabytes, rounded to two decimals. Connect sets it after the recursive
    /// size scan.
    /// </summary>
    private double _directorySizeInGb = 0;

    public double DirectorySizeInGb
    {
        get => _directorySizeInGb;
        set
        {
            _directorySizeInGb = value;
            OnPropertyChanged(nameof(DirectorySizeInGb));
        }
    }

    public RcEditorFile EditorFile { get; private set; }
    private RcRhythmEditor _rhythmEditor;

    /// <summary>
    /// When the editor is replaced, the setter raises a notification, prepares the new editor so a
    /// later Load works, and mirrors it into the view model when no connection service is present.
    /// </summary>
    public RcRhythmEditor RhythmEditor
    {
        get => _rhythmEditor;
        set
        {
            _rhythmEditor = value;
            OnPropertyChanged(nameof(RhythmEditor));

            // Initialize the editor so Load() won't crash on null fields.
            if (_rhythmEditor != null) _rhythmEditor.EnsureInitialized();
            if (_hardwareConnectionService == null && CommonObjectService.ViewModel != null)
                CommonObjectService.ViewModel.RhythmEditor = _rhythmEditor;
        }
    }

    // Editor note — stored against the ROOT location in the editor file
    public string EditorNote
    {
        // Loads lazily. A cached note that is null, empty or whitespace triggers a fresh read of
        // the ROOT note, so a note that is only whitespace is re-read on every get.
        get
        {
            if (string.IsNullOrWhiteSpace(_editorNote) && EditorFile is not null)
                _editorNote = EditorFile.GetLocationNote("ROOT");
            return _editorNote;
        }
        // The value is written through to the editor file only when one is loaded. Otherwise it
        // lives only in the cache until the next load clears it.
        set
        {
            _editorNote = value;
            if (EditorFile is not null)
                EditorFile.SetLocationNote("ROOT", _editorNote);
            OnPropertyChanged(nameof(EditorNote));
        }
    }

       /// <summary>
       /// Adds up file sizes in bytes across the whole tree by recursing into each subdirectory. It
       /// returns 0 for a blank or missing path. IOExceptions are rethrown at every level, so
       /// Connect can treat I/O trouble anywhere in the tree as a bad mount. Any other failure on
       /// one file skips that file. Any other failure while enumerating a directory gives 0 for
       /// that directory's whole subtree. Example: two files of 100 and 200 bytes and a subfolder
       /// holding one 50-byte file give 350.
       /// </summary>
       private long GetDirectorySize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return 0;

        try
        {
            var files = Directory.GetFiles(path, "*.*");
            long size = 0L;
            foreach (var f in files)
            {
                long fileSize = 0L;
                try
                {
                    // Skip macOS resource-fork files.
                    if (Path.GetFileName(f).StartsWith("._")) continue;
                    // A skipped resource-fork file leaves the loop through continue, so it adds
                    // nothing to the total.
                    var fi = new FileInfo(f);
                    fileSize = fi.Length;
                    // Some mounts report Length=0 for files that can still be read.
                    // Fall back to opening the file and reading its length.
                    if (fileSize == 0)
                    {
                        // FileShare.ReadWrite lets the length be read even while another handle
                        // has the file open for writing.
                        using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        fileSize = fs.Length;
                    }
                }
                catch (IOException)
                {
                    throw; // propagated so Connect() can detect zombie mount
                }
                catch
                {
                    // access denied or file disappeared between enumeration and stat; skip it
                }
                // Files that failed with a non-IO error still reach this line with fileSize 0, so
                // they add nothing to the total.
                size += fileSize;
            }
            // Subdirectory totals are added recursively. An IOException from a nested level passes
            // up through every caller unchanged.
            foreach (var dir in Directory.GetDirectories(path)) size += GetDirectorySize(dir);
            return size;
        }
        catch (IOException)
        {
            // Rethrown so the directory-level IOException reaches Connect like a file-level one.
            throw;
        }
        catch (Exception)
        {
            return 0L;
        }
    }

    /// <summary>
    /// The setter acts only when the value differs. Connect sets it to null, which clears both
    /// hardware flags.
    /// </summary>
    public string HardwareName
    {
        get => _hardwareName;
        set
        {
            if (_hardwareName != value)
            {
                _hardwareName = value;
                OnPropertyChanged(nameof(HardwareName));

                if (_hardwareConnectionService == null && CommonObjectService.ViewModel != null)
                {
                    CommonObjectService.ViewModel.HardwareName = value;
                }

                // Both flags are reset through their fields, without notifications. Only the
                // matching case then sets one flag through its property, which raises that
                // property's change. Any other name, null included, leaves both flags false.
                _is505 = false; //default fallbacks
                _is600 = false; //default fallbacks

                // Example: "RC-505MK2" ends with Is505 true and Is600 false, while "RC-600" ends
                // with the reverse.
                switch (_hardwareName)
                {
                    case "RC-505MK2":
                        Is505 = true;
                        break;
                    case "RC-600":
                        Is600 = true;
                        break;
                }
            }
        }
    }

    public string HardwareRevision
    {
        get => _hardwareRevision;
        set
        {
            _hardwareRevision = value;
            OnPropertyChanged(nameof(HardwareRevision));

            // The revision is mirrored into the view model under the same condition as the
            // hardware name: only when no connection service was injected.
            if (_hardwareConnectionService == null && CommonObjectService.ViewModel != null)
            {
                CommonObjectService.ViewModel.HardwareRevision = value;
            }
        }
    }

    public bool HasEditorFile
    {
        get => _hasEditorFile;
        set
        {
            _hasEditorFile = value;
            OnPropertyChanged(nameof(HasEditorFile));
        }
    }

    public bool HasSystemFile
    {
        get => _hasSystemFile;
        set
        {
            _hasSystemFile = value;
            OnPropertyChanged(nameof(HasSystemFile));
        }
    }

    public bool HasRhythmFile
    {
        get => _hasRhythmFile;
        set
        {
            _hasRhythmFile = value;
            OnPropertyChanged(nameof(HasRhythmFile));
        }
    }

    /// <summary>
    /// Full path of the rhythm file, set by GetMemoryLocations from the version info. HasRhythmFile
    /// records whether that path exists on disk.
    /// </summary>
    public string RhythmFileName { get; set; }

    public bool Is505
    {
        get => _is505;
        set
        {
            // The equality guard stops HardwareName from raising a duplicate notification when the
            // flag already holds the value.
            if (_is505 == value) return;
            _is505 = value;
            OnPropertyChanged(nameof(Is505));
        }
    }

    public bool Is600
    {
        get => _is600;
        set
        {
            if (_is600 == value) return;
            _is600 = value;
            OnPropertyChanged(nameof(Is600));
        }
    }

    /// <summary>
    /// LastException doubles as the error flag for a connect. Setting it to a non-null exception
    /// logs its message at error level, and setting it to null only clears it. Connect checks it
    /// right after ValidatePaths.
    /// </summary>
    public Exception LastException
    {
        get
        {
            return _lastException;
        }
        set 
        { 
            _lastException = value;

            if(_lastException is not null)
            {
                LogNotificationMessage(NotifyMessageLevel.Error, _lastException.Message);
            }
        }
    }

    public ObservableCollection<RcFile> MemoryCollection
    {
        get
        {
            // The collection is created on first read, so callers never receive null.
            _memoryCollection ??= [];
            return _memoryCollection;
        }
        set
        {
            // Assigning the same instance again changes nothing and raises no notification.
            if (ReferenceEquals(_memoryCollection, value)) return;

            _memoryCollection = value;
            OnPropertyChanged(nameof(MemoryCollection));
        }
    }
    
    public ObservableCollection<RcFile> MemoryList
    {
        get => _memoryList;
        set
        {
            // There is no equality guard, so assigning even the same instance raises a
            // notification.
            _memoryList = value;
            OnPropertyChanged(nameof(MemoryList));
        }
    }

    public string Name { get; set; }
    public string RootFolderPath { get; set; }

    /// <summary>
    /// Replaced with the rhythm editor's track names each time a rhythm file is loaded, and a copy
    /// is handed to the view model.
    /// </summary>
    public List<string> UserRhythmPatterns = [];

    /// <summary>
    /// Changing the selection deselects the old memory and stops its audio. When section syncing is
    /// on, it also remembers which section group and section were open. It then builds the new
    /// memory's structure if needed, marks the new memory selected, raises the notification and
    /// restores the same group and section positions. Without syncing it opens the first group
    /// instead. Last it sends the change messages and updates Recents.
    /// </summary>
    public RcFile SelectedMemoryLocation
    {
        get => _selectedMemoryLocation;
        set
        {
            // Reassigning the current instance is a no-op. A null value is ignored entirely at the
            // check below, so this setter cannot clear the selection; SetSelectedMemoryLocation
            // with Guid.Empty does that.
            if (ReferenceEquals(_selectedMemoryLocation, value)) return;

            var sectionGroupIndex = -1;
            var sectionIndex = -1;

            if(value is null) return;
            // Only a memory that is still flagged as selected is torn down here. Its group and
            // section positions are captured before it loses focus so they can be applied to the
            // new memory.
            if (_selectedMemoryLocation is not null && _selectedMemoryLocation.IsSelected)
            {
                _selectedMemoryLocation.IsSelected = false;
                _selectedMemoryLocation.StopAllWavs();
                
                if(GetSyncLocationSections())
                {
                    if (_selectedMemoryLocation.SelectedSectionGroup is not null)
                    {
                        // Positions are stored as indexes, not objects, because the incoming
                        // memory has its own group and section instances. Example: group 1 and
                        // section 2 of the old memory become indexes 1 and 2.
                        sectionGroupIndex = _selectedMemoryLocation.SectionGroups.IndexOf(_selectedMemoryLocation.SelectedSectionGroup);

                        if (_selectedMemoryLocation.SelectedSectionGroup.SelectedSection is not null)
                            sectionIndex = _selectedMemoryLocation.SelectedSectionGroup.Sections.IndexOf(_selectedMemoryLocation.SelectedSectionGroup.SelectedSection);
                    }
                }
            }
                
            // Ensure the structure is built before the location is selected.
            if (value is not null && !value.IsInitialized && !value.IsFullyInitialized && !value.IsInitializing)
            {
                // The structure is built only when the memory is not initialized, not fully
                // initialized and not currently initializing, so a build that is already running
                // is never started a second time.
                value.BuildStructure();
            }

            _selectedMemoryLocation = value;

            // Auto-open first available memory if the requested one is gone
            if (_selectedMemoryLocation is null && _memoryCollection.Count > 0)
            {
                _selectedMemoryLocation = _memoryCollection[0];
                if (!_selectedMemoryLocation.IsInitialized && !_selectedMemoryLocation.IsFullyInitialized && !_selectedMemoryLocation.IsInitializing)
                {
                    _selectedMemoryLocation.BuildStructure();
                }
            }

            if (_selectedMemoryLocation is not null)
            {
                _selectedMemoryLocation.IsSelected = true;
                // The associated-editor-wav flag comes from the view model and is false when there
                // is no view model.
                _selectedMemoryLocation.HasAssociatedEditorWav = GetHasAssociatedEditorWav();
            }

            // The notification fires before sections are restored, so listeners see the new memory
            // first and then its section changes.
            OnPropertyChanged(nameof(SelectedMemoryLocation));

            if (_selectedMemoryLocation is not null)
            {
                // Sync restore. The stored group index is applied whenever the new memory has any
                // groups. The section is applied only if its index fits, for example index 2 needs
                // at least 3 sections.
                if (GetSyncLocationSections() && sectionGroupIndex > -1)
                {
                    if(_selectedMemoryLocation.SectionGroups.Count > 0)
                    {
                        _selectedMemoryLocation.SelectedSectionGroup = _selectedMemoryLocation.SectionGroups[sectionGroupIndex];

                        if (sectionIndex > -1 && _selectedMemoryLocation.SelectedSectionGroup is not null && sectionIndex <= _selectedMemoryLocation.SelectedSectionGroup.Sections.Count - 1)
                            _selectedMemoryLocation.SelectedSectionGroup.SelectedSection = _selectedMemoryLocation.SelectedSectionGroup.Sections[sectionIndex];
                    }
                }
                else //no sync, use defaults
                {
                    // Without syncing, a memory that already has a selected group keeps it.
                    // Otherwise the first group is chosen.
                    if(_selectedMemoryLocation.SelectedSectionGroup is null && _selectedMemoryLocation.SectionGroups.Count > 0)
                        _selectedMemoryLocation.SelectedSectionGroup = _selectedMemoryLocation.SectionGroups[0];
                }
            
                // Raised only for a non-null selection: a localized status message plus a
                // SelectedMemoryLocationChangedMessage on the weak messenger.
                FireSelectedMemoryLocationChangedMessages();
            }
            
            // Moves the memory to the front of Recents and may record it as the last active memory
            // in the editor file.
            UpdateRecents();
        }
    }

    public RcFile SystemFile
    {
        get => _systemFile;
        set
        {
            // There is no equality guard. Assigning null also forces HasSystemFile to false, but
            // assigning a file does not set it to true; GetMemoryLocations does that.
            _systemFile = value;
            OnPropertyChanged(nameof(SystemFile));

            if (_systemFile is null) HasSystemFile = false;
        }
    }
    
    /// <summary>
    /// Set only by ValidatePaths, and only after every folder and mount probe has passed. Connect
    /// clears it again when it detects a zombie mount.
    /// </summary>
    public bool ValidDirectories { get; internal set; } = false;
    public bool IsZombieMount { get; private set; } = false;
    public string WaveFolderPath { get; set; }
    #endregion
        
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Deletes the *.tmp files directly under the ROLAND root. Subfolders are not searched. Each
    /// failed delete is ignored, and a failed listing is logged as a warning. Connect calls it
    /// before loading memories.
    /// </summary>
    private void CleanUp()
    {
        if (!string.IsNullOrWhiteSpace(RootFolderPath) && Directory.Exists(RootFolderPath))
        {
            try
            {
                if (!string.IsNullOrEmpty(RootFolderPath) && Directory.Exists(RootFolderPath))
                {
                    var tmpFiles = Directory.GetFiles(RootFolderPath, "*.tmp");
                    foreach (var tmp in tmpFiles)
                    {
                        try { File.Delete(tmp); } catch { /* best effort */ }
                    }
                }
            }
            catch (Exception ex)
            {
                LogNotificationMessage(NotifyMessageLevel.Warning, "Failed to clean temporary files", ex);
            }
        }
    }

        /// <summary>
        /// Runs on the main thread because these collections are bound to the UI. Each memory is
        /// unhooked before the lists are cleared, so every entry can still be reached while it is
        /// detached. The system file is unhooked and then dropped.
        /// </summary>
        private async Task ClearMemoryLocations()
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            foreach (var mem in MemoryCollection)
            {
                mem.Unhook();
            }

            Recents.Clear();
            MemoryList.Clear();
            MemoryCollection.Clear();

            if (SystemFile is not null) SystemFile.Unhook();
            SystemFile = null;
        });
    }
    
    /// <summary>
    /// Connects to a looper folder. Connect resets the previous state, validates paths and mount
    /// health, and reloads all memories only when the directories are valid. It always tells the
    /// view model about the set-list drive path. Last it measures the drive and marks it as a
    /// zombie mount when the size scan hits an IOException or finds 0 bytes. Every path ends in the
    /// finally block, which hides the activity indicator.
    /// </summary>
    public async Task Connect(string locationPath)
    {
        try
        {
            // State from any previous connection is cleared first. Setting HardwareName to null
            // also clears Is505 and Is600.
            LastException = null;
            SendNotificationMessage(NotifyMessageLevel.Information, $"connecting to... {locationPath}");
            ValidDirectories = false;
            IsZombieMount = false;
            HardwareName = null;
            HardwareRevision = null;

            // An empty path returns with that cleared state and loads nothing. The finally block
            // still hides the indicator.
            if (string.IsNullOrEmpty(locationPath)) return;

            var di = new DirectoryInfo(locationPath);
            // The display name is the last segment of the folder path.
            Name = di.Name;

            var path = di.FullName;

            //ensure path is correct direcory structure
            ValidatePaths(path);

            // ValidatePaths reports failure only through LastException. That exception was already
            // logged by the setter; here it is logged again with context and sent as a
            // notification.
            if (LastException is not null)
            {
                CommonObjectService.LogMessage(NotifyMessageLevel.Error, "Failed to connect to drive", LastException);
                
                SendNotificationMessage(NotifyMessageLevel.Error, LastException.Message);
                CommonObjectService.ViewModel.ShowActivityIndicator = false;
                return;
            }

            // Temporary files are removed and the old collections cleared only when the layout is
            // valid, so a failed validation leaves the previous drive's memories in place.
            if (ValidDirectories)
            {
                CleanUp();
                await ClearMemoryLocations();
                await GetMemoryLocations();
            }

            // The set-list drive path is updated on the main thread no matter whether any memories
            // were loaded.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                CommonObjectService.ViewModel?.UpdateSetListConnectedDrive(locationPath);
            });

            long dirBytes = 0;
            bool dirSizeIOError = false;
            try
            {
                // The recursive scan runs on a pool thread so a slow or hanging mount does not
                // block the UI. Only IOException is caught here; any other failure falls through
                // to the outer catch.
                dirBytes = await Task.Run(() => GetDirectorySize(RootFolderPath));
            }
            catch (IOException)
            {
                dirSizeIOError = true;
            }

            // Bytes are converted to GiB by dividing by 1024 three times and rounding to two
            // places. Example: 1,610,612,736 bytes gives 1.5.
            DirectorySizeInGb = Math.Round((double)(dirBytes / 1024f / 1024f / 1024f), 2);

            // A size of zero counts as a zombie mount just like an I/O error. Setting
            // LastException logs the message, and ValidDirectories is cleared even if memories
            // were already loaded.
            if (dirSizeIOError || dirBytes == 0)
            {
                var reason = dirSizeIOError ? "I/O error reading drive" : "drive reported 0 bytes";
                LastException = new Exception($"Drive not accessible ({reason}) — zombie mount. Eject the drive in Finder and reconnect the looper.");
                ValidDirectories = false;
                IsZombieMount = true;
                CommonObjectService.LogMessage(NotifyMessageLevel.Warning, $"Zombie mount detected: {reason}");
                return;
            }
        }
        catch (Exception ex)
        {
            // Any other failure is stored, and so logged, through LastException.
            LastException = ex;
        }
        finally
        {
            // Always hides the activity indicator, including on the early returns above.
            CommonObjectService.ViewModel.ShowActivityIndicator = false;
        }
    }
    
    private void FireSelectedMemoryLocationChangedMessages()
    {
        // The localized format receives the trimmed memory name and the memory number, in that
        // order.
        var notifyMessageText = string.Format(LocalizationResourceManager.Instance.GetString("MEMORYEDITOR_SELECTED_MEMORY_CHANGED_TO"), _selectedMemoryLocation.Name.Trim(), _selectedMemoryLocation.MemoryNumber);

        SendNotificationMessage(NotifyMessageLevel.Information, notifyMessageText);
        WeakReferenceMessenger.Default.Send(new SelectedMemoryLocationChangedMessage(new SelectedMemoryLocationChangedMessagePayload(_selectedMemoryLocation)));
    }

    public RcFile GetMemoryByMemoryName(string memoryName)
    {
        // Uses a culture-aware, case-insensitive match on MemoryName and returns the first match,
        // or null when there is none.
        return MemoryList.FirstOrDefault(m => m.MemoryName.Equals(memoryName, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Loads everything from the DATA folder. It creates an editor file from template XML if none
    /// exists, then loads the editor file, rhythm file name and system file. It builds one RcFile
    /// per memory file name and keeps only those without an error. It fills MemoryList and then
    /// MemoryCollection on the main thread, loads rhythm patterns and selects the starting memory.
    /// Last it logs any error files that did not load under an A or B name. A failure anywhere is
    /// reported as a notification on the main thread.
    /// </summary>
    private async Task GetMemoryLocations()
    {
        try
        {
            SelectedMemoryLocation = null;
            CommonObjectService.LogMessage(NotifyMessageLevel.Information, "Fetching memory locations...");

            // Guards direct callers: without valid directories nothing is read. The indicator is
            // hidden here because the finally block below has not been entered yet.
            if (!ValidDirectories)
            {
                CommonObjectService.ViewModel.ShowActivityIndicator = false;
                return;
            }
            // The version info scans the DATA folder and reports the editor, rhythm, system,
            // memory and error file names that the rest of this method uses.
            var rcFileVersionInfo = new RcFileVersionInfo();
            rcFileVersionInfo.GetFileVersionInfo(DataFolderPath);

            var loadedFiles = new List<RcFile>();
            try
            {
                // When the editor file is missing, it is written from template XML so that
                // RcEditorFile below always has a file to open.
                if (!rcFileVersionInfo.HasEditorFile)
                {
                    CommonObjectService.LogMessage(NotifyMessageLevel.Information, "Creating editor.rce...");

                    var editorFile = rcFileVersionInfo.EditorFileName;
                    var editorFileXml = await CommonObjectService.EditorFileXml();
                    await File.WriteAllTextAsync(editorFile, editorFileXml);
                }

                // Clear so EditorNote getter reads fresh from RcEditorFile
                _editorNote = null;
                // The editor file is opened after the template write. HasEditorFile then checks
                // that the file really exists on disk.
                EditorFile = new RcEditorFile(rcFileVersionInfo.EditorFileName);
                HasEditorFile = File.Exists(rcFileVersionInfo.EditorFileName);
                RhythmFileName = rcFileVersionInfo.RhythmFileName;
                HasRhythmFile = File.Exists(RhythmFileName);
                // Tells listeners to read EditorNote again. The cache was cleared above, so the
                // getter reloads the ROOT note from the new editor file.
                OnPropertyChanged(nameof(EditorNote));

                // The integrity-check preference is read once and passed to the system file and to
                // each memory file.
                var performIntegrityChecks = CommonObjectService.ViewModel.OnConnectPerformIntegrityChecks;
                
                SystemFile = null;
                // A system file is constructed only when the scan found one, so HasSystemFile
                // depends on that name alone.
                if(rcFileVersionInfo.SystemFileName is not null) SystemFile = new RcFile(rcFileVersionInfo.SystemFileName, this, performIntegrityChecks);
                HasSystemFile = _systemFile is not null;

                // Ensure system file is fully initialized before continuing
                if (HasSystemFile)
                {
                    // The system file's structure is awaited before any memory is built, so
                    // memories that read system values find it ready.
                    await _systemFile.BuildStructureAsync();
                }
                // Each memory file is constructed in turn. A file whose constructor records
                // LastException is dropped without a log entry. A constructor that throws is
                // logged and skipped. Neither stops the loop.
                foreach (var fileName in rcFileVersionInfo.MemoryFileNames)
                {
                    try
                    {
                        var loc = new RcFile(fileName, this, performIntegrityChecks);
                        if (loc.LastException is null)
                        {
                            loadedFiles.Add(loc);
                        }
                    }
                    catch (Exception ex)
                    {
                        CommonObjectService.LogMessage(NotifyMessageLevel.Error, $"RcFile ctor threw: {fileName} - {ex}");
                    }
                }

                // MemoryList is swapped in on the main thread because it is UI-bound. It is built
                // from the local list so the UI never sees a half-filled collection.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    MemoryList.Clear();
                    foreach (var loc in loadedFiles)
                    {
                        MemoryList.Add(loc);
                    }
                });
                CommonObjectService.LogMessage(NotifyMessageLevel.Information, $"{_memoryList.Count} memory locations fetched!");
                
                // Entries are appended to MemoryCollection, which Connect has already emptied
                // through ClearMemoryLocations. Each add is wrapped so one failing memory does not
                // stop the rest.
                if (_memoryList.Count > 0)
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        foreach (var ml in _memoryList)
                        {
                            try
                            {
                                MemoryCollection.Add(ml);

                                if (ml.LastException is not null)
                                {
                                    CommonObjectService.LogMessage(NotifyMessageLevel.Error, $"RcFile failed during MemoryCollection add: {ml.FileName} - {ml.LastException}");
                                }
                            }
                            catch (Exception e)
                            {
                                CommonObjectService.LogMessage(NotifyMessageLevel.Error, $"RcFile failed during MemoryCollection add: {ml.FileName} - {e}");
                            }
                        }
                    });
                }
                try
                {
                    // The view model's rhythm editor is preferred, with the service container as
                    // fallback. If reading the view model throws, the container is used. Assigning
                    // through the property initializes the editor.
                    RhythmEditor = CommonObjectService.ViewModel?.RhythmEditor ?? CommonObjectService.GetService<RcRhythmEditor>();
                }
                catch
                {
                    RhythmEditor = CommonObjectService.GetService<RcRhythmEditor>();
                }
                if (HasRhythmFile)
                {
                    // Track names are copied twice: once into UserRhythmPatterns and once into a
                    // separate list for the view model, so the two do not share one list instance.
                    await RhythmEditor.Load(rcFileVersionInfo.RhythmFileName);

                    UserRhythmPatterns = RhythmEditor.TrackNames.ToList();

                    var patterns = new List<string>(UserRhythmPatterns);
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        CommonObjectService.ViewModel.UserRhythmPatterns = patterns;
                    });
                }

                // The starting memory is chosen on the main thread because the selection setter
                // raises UI-bound notifications.
                await MainThread.InvokeOnMainThreadAsync(() => SetInitialMemoryLocation());
            }
            finally
            {
                // Hides the indicator whether loading succeeded or threw.
                CommonObjectService.ViewModel.ShowActivityIndicator = false;
            }

            OnPropertyChanged(nameof(MemoryList));

            // Error file names reported by the scan are filtered against the A and B names of the
            // memories that did load, ignoring case. Only names that match no loaded memory are
            // logged. Example: if MEMORY003A.RC0 is in the error list but also matches a loaded
            // memory's FileNameA, it is not reported.
            if (rcFileVersionInfo.ErrorFileNames is not null && rcFileVersionInfo.ErrorFileNames.Any())
            {
                var loadedFileNames = new HashSet<string>(
                    loadedFiles
                        .SelectMany(f => new[] { f.FileNameA, f.FileNameB })
                        .Where(n => !string.IsNullOrWhiteSpace(n)),
                    StringComparer.OrdinalIgnoreCase);
                var stillCorrupt = rcFileVersionInfo.ErrorFileNames.Where(e => !loadedFileNames.Contains(e)).ToList();

                if (stillCorrupt.Any())
                {
                    // The warning lists only the bare file name of each corrupt file, one per line
                    // after a blank line, and it is logged rather than sent as a notification.
                    var errorMessage = "The following memory locations appear to be corrupt, please investigate and replace these files with valid looper XML" + Environment.NewLine + Environment.NewLine;
                    foreach (var errorMessageMessage in stillCorrupt) errorMessage = errorMessage + Path.GetFileName(errorMessageMessage) + Environment.NewLine;
                    CommonObjectService.LogMessage(NotifyMessageLevel.Warning, errorMessage, null);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in the method ends here. The indicator is hidden and the message is sent
            // on the main thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                CommonObjectService.ViewModel.ShowActivityIndicator = false;
                SendNotificationMessage(NotifyMessageLevel.Error, ex.Message);
            });
        }
    }

    /// <summary>
    /// Timer tick handler. It stops the timer, sends the payload captured when the timer was
    /// created, and clears the field so the next delayed message creates a new timer. It returns
    /// null whenever it runs.
    /// </summary>
    private EventHandler MessageTimerTick(NotificationMessagePayload payload)
    {
        if (_messageTimer is null) return null;

        _messageTimer.Stop();
        WeakReferenceMessenger.Default.Send(new NotificationMessage(payload));
        _messageTimer = null;

        return null;
    }

    /// <summary>
    /// Raises OnChange for subscribers that listen to whole-object changes instead of single
    /// properties.
    /// </summary>
    public void NotifyStateChanged() => OnChange?.Invoke();

    public event Action OnChange;

    /// <summary>
    /// PropertyChanged is always raised on the main thread. On a background thread the call is
    /// posted with BeginInvokeOnMainThread, so it runs later and the caller continues without
    /// waiting for handlers.
    /// </summary>
    public void OnPropertyChanged([CallerMemberName] string name = "")
    {
        if (MainThread.IsMainThread)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        else
            MainThread.BeginInvokeOnMainThread(() => {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            });
    }

    /// <summary>
    /// Pastes file paths from clipText into consecutive memories, starting at rcFile. After one
    /// yes/no confirmation, each path that exists replaces the current target memory, keeping the
    /// imported name and copying its wav files, and the target then moves to the next slot in
    /// MemoryCollection. Errors are sent as notifications, and the task name is cleared in every
    /// case.
    /// </summary>
    internal async Task PasteLocations(RcFile rcFile, string clipText)
    {
        try
        {
            if (string.IsNullOrEmpty(clipText)) return;

            ActiveTaskName = "Writing Memory Locations";

            // Paths are separated by newline characters, and empty entries are removed. Example:
            // "a\n\nb\n" gives two paths.
            var fileLocations = clipText.Split('\n').Where(fl => !string.IsNullOrEmpty(fl)).ToList();
            var fCount = fileLocations.Count;
            // The target index is −1 when rcFile is null or not in MemoryCollection.
            var targetIndex = MemoryCollection.IndexOf(rcFile);

            // One of four prompts is chosen from the path count and whether a target exists.
            // Example: three paths with target 'Intro' asks "Paste in these 3 memory locations
            // starting at memory: 'Intro'?", and a single path with no target asks to paste that
            // one file name.
            var message = fCount == 1 && rcFile is not null ? $"Replace memory '{rcFile.Name.Trim()}' with clipboard location: {Path.GetFileName(fileLocations[0])}?" : fCount > 1 && rcFile is not null ? $"Paste in these {fCount} memory locations starting at memory: '{rcFile.Name.Trim()}'?" : fCount == 1 && rcFile is null ? $"Paste in clipboard location: {Path.GetFileName(fileLocations[0])}?" : $"Paste in these {fCount} memory locations?";

            bool blnAction = await CommonObjectService.ViewModel.DisplayAlert("paste?", message, "yes", "no");
            if (blnAction)
            {
                foreach (var fileLocation in fileLocations)
                {
                    // A path that does not exist is skipped and does not move the target forward.
                    // With no target memory nothing is written at all.
                    CommonObjectService.ViewModel.ShowActivityIndicator = true;
                    // ReSharper disable once ConditionIsAlwaysTrueOrFalseAccordingToNullableAPIContract
                    if (File.Exists(fileLocation) && rcFile is not null)
                    {
                        // blank location original name (so we know what user name is) and specify user wav export
                        rcFile = await ReplaceMemory(rcFile, fileLocation, false, true);

                        // The target moves to the next slot, or becomes null past the end, which
                        // turns the remaining paths into no-ops. Example: with 9 memories and a
                        // start at index 8, only the first path is written.
                        targetIndex++;
                        rcFile = targetIndex <= MemoryCollection.Count - 1 ? MemoryCollection[targetIndex] : null;
                    }
                }
            }
            else
            {
                // When the user declines, only the indicator is hidden; nothing has been changed.
                CommonObjectService.ViewModel.ShowActivityIndicator = false;
            }
        }
        catch (Exception ex)
        {
            CommonObjectService.ViewModel.ShowActivityIndicator = false;
            SendNotificationMessage(NotifyMessageLevel.Error, "Paste Locations error: " + ex.Message, ex);
        }
        finally
        {
            ActiveTaskName = null;
        }
    }

    /// <summary>
    /// Moves a memory by shiftDirection slots, clamped to the list bounds, by handing both memories
    /// to ReorderMemoryLocations. Example: with 10 memories, the memory at index 9 shifted by +1
    /// clamps back to 9 and nothing happens, while index 4 shifted by −1 moves to 3.
    /// </summary>
    internal async Task ReorderMemoryLocation(RcFile ml, int shiftDirection)
    {
        try
        {
            CommonObjectService.ViewModel.ShowActivityIndicator = true;
            var memList = MemoryCollection;
            var currentIndex = memList.IndexOf(ml);

            var targetIndex = currentIndex + shiftDirection;

            targetIndex = Math.Max(0, targetIndex);
            targetIndex = Math.Min(memList.Count - 1, targetIndex);

            if (targetIndex == currentIndex) return; 

            var targetMl = memList[targetIndex];

            await ReorderMemoryLocations(ml, targetMl);
        }
        catch (Exception ex)
        {
            SendNotificationMessage(NotifyMessageLevel.Error, "Error: " + ex.Message);
        }
        finally
        {
            // Hides the indicator even after an early return or a caught error.
            // ReorderMemoryLocations also hides it in its own finally block.
            CommonObjectService.ViewModel.ShowActivityIndicator = false;
        }
    }
    
    /// <summary>
    /// Backs IsReordering, which stays true while ReorderMemoryLocations runs.
    /// </summary>
    private bool  _isReordering = false;
    
    public bool IsReordering
    {
        get => _isReordering;
        set
        {
            _isReordering = value;
            OnPropertyChanged(nameof(IsReordering));
        }
    }
    private bool _isStandardView = true;
    /// <summary>
    /// IsStandardView and IsTaskView always hold opposite values. Setting one sets the other, and
    /// the equality guards end the recursion after one round. Example: IsTaskView = true notifies,
    /// sets IsStandardView to false, whose setter tries IsTaskView = true and stops at the guard.
    /// </summary>
    public bool IsStandardView
    { 
        get => _isStandardView;
        set
        {
            if (_isStandardView == value) return;
            _isStandardView = value;
            OnPropertyChanged(nameof(IsStandardView));
            IsTaskView = !value;
        }
    }
    private bool _isTaskView = false;
    public bool IsTaskView
    {
        get => _isTaskView;
        set
        {
            if (_isTaskView == value) return;
            _isTaskView = value;
            OnPropertyChanged(nameof(IsTaskView));
            IsStandardView = !value;
            // The task-view choice is pushed to the shared view model after both flags are
            // settled.
            CommonObjectService.ViewModel.IsTaskView = IsTaskView;
        }
    }
    
    /// <summary>
    /// Most-recent-first list of selected memories. UpdateRecents keeps each memory at most once,
    /// and there is no size limit.
    /// </summary>
    public List<RcFile> Recents = [];

    private string _activeTaskName = null;
    /// <summary>
    /// Mirrored into the view model so bound editors can show the running task. Null means no task
    /// is running.
    /// </summary>
    public string ActiveTaskName
    {
        get => _activeTaskName; 
        set
        {
            _activeTaskName = value;
            // Keep the ViewModel in sync so editors bound to ViewModel properties can update
            if (CommonObjectService.ViewModel != null)
                CommonObjectService.ViewModel.ActiveTaskName = value;
            OnPropertyChanged(nameof(ActiveTaskName));
        }
    }

    /// <summary>
    /// Moves droppedMemory to targetMemory's position and renumbers every memory between the two
    /// positions. Both the DATA files and the WAVE slot folders are rewritten. The first pass
    /// stages copies as .tmp files under the new numbers. The second pass deletes each slot's wav
    /// files, promotes the staged copies, rewrites the id attribute in the staged DATA XML, and
    /// updates each memory's id, number, name and file paths. Moves that cover more than two
    /// memories ask for confirmation first.
    /// </summary>
    internal async Task ReorderMemoryLocations(RcFile droppedMemory, RcFile targetMemory)
    {
        // Cleared at the start so that an early return for null arguments does not leave an old
        // task name showing.
        ActiveTaskName = null;
        int affectedMemoryCount = 0;
        try
        {
            // A null argument returns at once, but the finally block still runs and resets the
            // flags.
            if (droppedMemory is null || targetMemory is null) return;

            // Disconnect the wav files before we start.
            try { droppedMemory.DisconnectWavFiles(); } catch { }
            // The audio of both memories is released before any file is touched. A failure on
            // either one is ignored.
            try { targetMemory.DisconnectWavFiles(); } catch { }

            ActiveTaskName = "Reordering Memory Locations";
            IsReordering = true;

            // The selection is remembered so it can be put back after the collection move, which
            // may disturb it.
            var currentSelected = SelectedMemoryLocation;

            var droppedIndex = MemoryCollection.IndexOf(droppedMemory);
            var targetIndex = MemoryCollection.IndexOf(targetMemory);

            var lowIndex = Math.Min(droppedIndex, targetIndex);
            var highIndex = Math.Max(droppedIndex, targetIndex);

            // Dropping a memory onto itself gives equal indexes, so nothing is moved.
            if (lowIndex == highIndex) return;

            // The count includes both ends. Example: dropping index 2 onto index 6 gives low 2,
            // high 6 and 5 affected memories. That triggers the confirmation, and also the
            // one-time warning, shown once per RcDrive instance.
            affectedMemoryCount = highIndex - lowIndex + 1;
            if (affectedMemoryCount > 2)
            {
                var title3 = LocalizationResourceManager.Instance.GetString("REORDER_MEMORIES_TITLE1");
                var text3 = string.Format(LocalizationResourceManager.Instance.GetString("REORDER_MEMORIES_TEXT1"), affectedMemoryCount);
                var confirm = await CommonObjectService.ViewModel.DisplayAlert(title3, text3, "Yes", "No");
                if (!confirm)
                {
                    CommonObjectService.ViewModel.ShowActivityIndicator = false;
                    return;
                }
                if (!_hasShownReorderWarning)
                {
                    _hasShownReorderWarning = true;
                    var title1 = LocalizationResourceManager.Instance.GetString("REORDER_MEMORIES_TITLE2");
                    var text1 = LocalizationResourceManager.Instance.GetString("REORDER_MEMORIES_TEXT2");
                    await CommonObjectService.ViewModel.DisplayAlert(title1, text1, "OK");
                }
            }

            // File work runs on a pool thread, while collection changes and selection restores are
            // marshalled to the main thread.
            await Task.Run(async () =>
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // ObservableCollection.Move shifts every entry between the two positions by
                    // one. The editor file moves its per-location data with the same indexes, so
                    // that data follows the memory.
                    MemoryCollection.Move(droppedIndex, targetIndex);
                    if (EditorFile != null)
                        EditorFile.MoveLocation(droppedIndex, targetIndex);
                });

                if (currentSelected != SelectedMemoryLocation)
                    SelectedMemoryLocation = currentSelected;

                // First pass. For each position in the range, it reads the MemoryId held by the
                // memory now at that position, which is still its old id, and copies each existing
                // wav of the entry at that index into the matching slot directory of the entry at
                // position i as a .tmp file. It then stages renumbered .tmp copies of the A and B
                // DATA files.
                for (var i = lowIndex; i <= highIndex; i++)
                {
                    var memId = MemoryCollection[i].MemoryId;

                    MemoryCollection[memId].DisconnectWavFiles();

                    MemoryCollection[memId].GetWavs();
                    foreach (var wf in MemoryCollection[memId].WavFiles)
                    {
                        if (!wf.Exists) continue;
                        if (MemoryCollection[i].WavFiles.Count == 0) MemoryCollection[i].GetWavs();
                        var tmpDir = MemoryCollection[i].WavFiles[wf.Index].DirectoryName;
                        Directory.CreateDirectory(tmpDir);
                        var tmpFile = Path.Combine(tmpDir, Path.GetFileName(wf.FileLocation) + ".tmp");
                        if (wf.FileLocation != null) File.Copy(wf.FileLocation, tmpFile, true);
                    }

                    var memName = MemoryCollection[i].MemoryName;
                    // The last two characters of the memory name are padded to three digits.
                    // Example: "MEMORY07" gives "007", and position i = 3 gives the new number
                    // "004".
                    var mn = memName.Substring(memName.Length - 2, 2).PadLeft(3, '0');

                    var pm = (i + 1).ToString().PadLeft(3, '0');

                    // The staged copy names replace every occurrence of the old number with the
                    // new one. Example: "MEMORY007A.RC0" becomes "MEMORY004A.RC0.tmp" in the DATA
                    // folder.
                    var newA = Path.Combine(DataFolderPath,
                        Path.GetFileName(MemoryCollection[i].FileNameA)?.Replace(mn, pm) + ".tmp");
                    var newB = Path.Combine(DataFolderPath,
                        Path.GetFileName(MemoryCollection[i].FileNameB)?.Replace(mn, pm) + ".tmp");

                    var f = MemoryCollection[i].FileNameA;
                    if (f != null) File.Copy(f, newA, true);
                    f = MemoryCollection[i].FileNameB;
                    if (f != null) File.Copy(f, newB, true);
                }

                // Second pass. The staged files are made live, and ids and paths are rewritten for
                // each position in the range.
                for (var i = lowIndex; i <= highIndex; i++)
                {
                    // disconnect before on disk file changes
                    MemoryCollection[i].DisconnectWavFiles();

                    var id = MemoryCollection[i].MemoryId;
                    var wavDir = MemoryCollection[i].WavDir;

                    // Each memory has six slot folders named from its one-based position and the
                    // slot number. Example: i = 3 and k = 2 give "004_2". Folders that do not
                    // exist are skipped.
                    for (var k = 1; k <= 6; k++)
                    {
                        var slotAlpha = $"{i + 1:000}_{k}";
                        var slotDir = Path.Combine(wavDir, slotAlpha);
                        if (!Directory.Exists(slotDir)) continue;

                        var dI = new DirectoryInfo(slotDir);

                        // Existing .wav files are deleted first, so that each staged .tmp can take
                        // the plain .wav name in the next loop.
                        foreach (var file in dI.GetFiles())
                            if (file.Extension.ToLower().Equals(".wav"))
                                file.Delete();

                        foreach (var file in dI.GetFiles())
                            if (file.Extension.ToLower().Equals(".tmp"))
                            {
                                var tmpFullName = file.FullName;
                                var f = file.FullName;
                                // The last four characters are dropped to remove ".tmp". Example:
                                // "take.wav.tmp" becomes "take.wav". MoveTo with overwrite
                                // replaces any file left with that name.
                                var newFileName = f[..^4];
                                file.MoveTo(newFileName, true);

                                File.Delete(tmpFullName);
                            }
                    }

                    // Fix the IDs
                    var oldIdStr = $"{id + 1:000}";
                    // Old and new ids are the zero-based position formatted as three one-based
                    // digits. Example: id 6 gives "007", and i = 3 gives "004".
                    var oldId = id;
                    var oldFileName = Path.GetFileName(MemoryCollection[i].FileName);
                    var lowI = i;
                    var newMemId = $"MEMORY{(i + 1):000}";

                    var newIDstr = $"{i + 1:000}";

                    if (oldFileName is not null)
                    {
                        // edit the ID in memory
                        var ftmpA = Path.Combine(DataFolderPath, oldFileName.Replace(oldIdStr, newIDstr));
                        // The final A and B names are built from the new three-digit memory id,
                        // for example MEMORY004A.RC0. The staged .tmp copies made in the first
                        // pass are read from these names plus ".tmp".
                        var ftmpB = Path.Combine(DataFolderPath, $"{newMemId}A.RC0");
                        var ftmpC = Path.Combine(DataFolderPath, $"{newMemId}B.RC0");

                        var newFileNameB = ftmpB + ".tmp";
                        var newFileNameC = ftmpC + ".tmp";

                        if (File.Exists(newFileNameB))
                        {
                            var xmlString = File.ReadAllText(newFileNameB);
                            // The id attribute is rewritten as plain text, from the old zero-based
                            // id to the new zero-based position. Example: ` id="6"` becomes `
                            // id="3"`. The result is written to the final name, and the staged
                            // file is deleted.
                            xmlString = xmlString.Replace($" id=\"{oldId}\"", $" id=\"{lowI}\"");
                            File.WriteAllText(ftmpB, xmlString);
                            File.Delete(newFileNameB);
                        }

                        if (File.Exists(newFileNameC))
                        {
                            var xmlString = File.ReadAllText(newFileNameC);
                            xmlString = xmlString.Replace($" id=\"{oldId}\"", $" id=\"{lowI}\"");
                            File.WriteAllText(ftmpC, xmlString);
                            File.Delete(newFileNameC);
                        }

                        // The object's own fields are brought in line with the files. MemoryId is
                        // the zero-based position, MemoryNumber the two-digit one-based number,
                        // and MemoryName, for example, MEMORY04 when i is 3.
                        MemoryCollection[i].MemoryId = lowI;
                        MemoryCollection[i].MemoryNumber = $"{i + 1:00}";
                        MemoryCollection[i].MemoryName = $"MEMORY{(i + 1):00}";
                        MemoryCollection[i].FileName = ftmpA;
                        MemoryCollection[i].FileNameA = ftmpB;
                        MemoryCollection[i].FileNameB = ftmpC;
                    }

                    // Wav files are listed again from disk after the slot folders have been
                    // rewritten.
                    MemoryCollection[i].GetWavs();

                    // Each iteration puts back the selection saved before the move, on the main
                    // thread.
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (currentSelected != SelectedMemoryLocation)
                            SelectedMemoryLocation = currentSelected;
                    });
                }
            });

            // The message uses one-based positions. Example: indexes 2 and 6 are reported as
            // moving from 3 to 6 + 1 = 7.
            var messageText2 = $"{droppedMemory.Name.Trim()} moved from memory location {droppedIndex + 1} to {targetIndex + 1}";
            SendNotificationMessage(NotifyMessageLevel.Information, messageText2);
            CommonObjectService.LogMessage(NotifyMessageLevel.Information, messageText2);
        }
        catch (Exception e)
        {
            SendNotificationMessage(NotifyMessageLevel.Error, e.Message);
        }
        finally
        {
            // clear first, then hide — otherwise one frame shows the task name while the list is unlocked
            ActiveTaskName = null;
            // The indicator and the reorder lock are released however the method ended.
            CommonObjectService.ViewModel.ShowActivityIndicator = false;
            IsReordering = false;
            // The closing alert follows any run whose range covered more than two memories.
            if (affectedMemoryCount > 2)
            {
                var title4 = LocalizationResourceManager.Instance.GetString("REORDER_MEMORIES_TITLE3");
                var text4 = string.Format(LocalizationResourceManager.Instance.GetString("REORDER_MEMORIES_TEXT3"), affectedMemoryCount);
                await CommonObjectService.ViewModel.DisplayAlert(title4, text4, "OK");
            }
        }
    }

    /// <summary>
    /// Reads replacement XML from fileLocation and passes it to the private overload, then
    /// optionally passes the source path to ImportWavs. It returns the new RcFile that now sits in
    /// the collection. If the source file is missing it returns the untouched rcFile, and on an
    /// exception it returns null after recording and reporting the error.
    /// </summary>
    internal async Task<RcFile> ReplaceMemory(RcFile rcFile, string fileLocation, bool resetName, bool copyWavFiles)
    {
        try
        {
            ActiveTaskName = "Replacing Memory";
            // A missing source file changes nothing and hands the original memory back to the
            // caller.
            if(!File.Exists(fileLocation)) return rcFile;
            
            
            CommonObjectService.LogMessage(NotifyMessageLevel.Information, $"Replace MemoryLocation called for [{rcFile}] using file [{fileLocation}]");
            string resetXml = File.ReadAllText(fileLocation);
            rcFile = ReplaceMemory(rcFile, resetXml, resetName);

            if (copyWavFiles) await rcFile.ImportWavs(fileLocation);

            return rcFile;
        }
        catch (Exception ex)
        {
            LastException = ex;
            SendNotificationMessage(NotifyMessageLevel.Error, "Error: ResetMemoryLocation: " + ex.Message);
            CommonObjectService.ViewModel.ShowActivityIndicator = false;
            return null;
        }
        finally
        {
            ActiveTaskName = null;
            CommonObjectService.ViewModel.ShowActivityIndicator = false;
        }
    }

    /// <summary>
    /// Overwrites a memory's file with new XML while keeping the memory's identity. The database
    /// header, the count and the mem id attribute are taken from the existing memory. The name is
    /// taken from the existing memory only when resetName is true. The method writes the result
    /// over the memory's file, reloads it as a fresh RcFile in the same collection slot, rebuilds
    /// MemoryList and selects the new object again if the old one was selected. On error it sends a
    /// notification and returns null.
    /// </summary>
    private RcFile ReplaceMemory(RcFile rcFile, string resetXml, bool resetName)
    {
        try
        {
            // unhook all properties first
            rcFile.Unhook();

            // The index and selected state are captured before the object is replaced, because the
            // new object differs and cannot be found by reference afterwards.
            var idx = _memoryCollection.IndexOf(rcFile);
            var lf = SelectedMemoryLocation == rcFile;

            var oldFileNameA = rcFile.FileName;
            var oldId = rcFile.MemoryId;
            // The existing count value is taken from the current file, and below it replaces the
            // count in the incoming XML.
            var oldCount = rcFile.GetFragment("<count>", "</count>");

            rcFile.DeleteWavs();
            // The name is reset before oldName is read, so with resetName true the reset name is
            // the one written into the new XML.
            if (resetName) rcFile.ResetName();
            
            var oldName = rcFile.GetFragment("<NAME>", "</NAME>");
            var newName = XmlHelper.GetFragment(resetXml, "<NAME>", "</NAME>");

            var oldHomePath = rcFile.GetFragment("<database ", ">");
            var newHomePath = XmlHelper.GetFragment(resetXml, "<database ", ">");

            // With resetName false, oldName is set equal to newName. The name replacement below
            // then changes nothing, and the incoming memory keeps its own name.
            if(!resetName) oldName = newName;

            var newCount = XmlHelper.GetFragment(resetXml, "<count>", "</count>");

            // The first mem tag in the new XML is found, and its id value is taken by removing the
            // tag text and quotes. Example: `<mem id="5">` gives "5".
            var startMemSec = resetXml.IndexOf("<mem ", StringComparison.InvariantCultureIgnoreCase);
            var instrLength = resetXml.Substring(startMemSec).IndexOf(">", StringComparison.Ordinal) + 1;
            var originalMem = resetXml.Substring(startMemSec, instrLength);
            originalMem = originalMem.Replace("<mem id=\"", "").Replace("\"", "").Replace(">", "");

            // These are plain string replacements over the whole text, so every occurrence is
            // replaced. Example: an incoming ` id="5"` becomes the target's ` id="2"`, and the
            // incoming database header becomes the old one.
            resetXml = resetXml.Replace(newHomePath, oldHomePath).Replace(newName, oldName).Replace(newCount, oldCount).Replace($" id=\"{originalMem}\"", $" id=\"{oldId}\"");

            // The result is written over the memory's existing file path.
            File.WriteAllText(oldFileNameA, resetXml);
            // Re-read from disk so controls and GetWavs() see the live file.
            var newMemoryLocation = new RcFile(oldFileNameA, this, false);
            // Assigning by index makes the collection raise a replace event, so the UI picks up
            // the new object.
            MemoryCollection[idx] = newMemoryLocation;

            newMemoryLocation.OnPropertyChanged(nameof(RcFile.StringName));

            // MemoryList is rebuilt from MemoryCollection so both lists hold the new object at the
            // same position.
            MemoryList.Clear();
            foreach (var m in MemoryCollection)
            {
                MemoryList.Add(m);
            }

            // The new object is selected only if the replaced memory was the selected one.
            if(lf) SelectedMemoryLocation = newMemoryLocation;

            return newMemoryLocation;
        }
        catch (Exception ex)
        {
            SendNotificationMessage(NotifyMessageLevel.Error, "Error: ReplaceMemory: " + ex.Message);
            CommonObjectService.ViewModel.ShowActivityIndicator = false;
            return null;
        }
    }
       
    /// <summary>
    /// Set after the first reorder warning, so each RcDrive shows that warning at most once.
    /// </summary>
    private bool _hasShownReorderWarning;

    /// <summary>
    /// Resets a memory by overwriting it with the template XML from CommonObjectService, with its
    /// name reset as well, and then deletes wavs on the object that was passed in. A null memory is
    /// ignored.
    /// </summary>
    internal async Task ResetMemoryLocation(RcFile rcFile)
    {
        try
        {
            if (rcFile is null) return;

            CommonObjectService.LogMessage(NotifyMessageLevel.Information, $"ResetMemoryLocation called for {rcFile}");
            var resetXml = await CommonObjectService.MemoryResetXml();
            ReplaceMemory(rcFile, resetXml, resetName: true);
            rcFile.DeleteWavs();
        }
        catch (Exception ex)
        {
            SendNotificationMessage(NotifyMessageLevel.Error, "Error: ResetMemoryLocation: " + ex.Message);
            CommonObjectService.ViewModel.ShowActivityIndicator = false;
        }
    }

    /// <summary>
    /// Sends a notification message. With no delay, it is sent at once on the weak messenger. With
    /// a delay, it goes through one dispatcher timer, and nothing is sent when there is no current
    /// dispatcher.
    /// </summary>
    public void SendNotificationMessage(NotifyMessageLevel messageLevel, string message, Exception error = null, int delayTimeMs = 0)
    {
        var payload = new NotificationMessagePayload(messageLevel, message, error);

        if (delayTimeMs == 0)
        {
            WeakReferenceMessenger.Default.Send(new NotificationMessage(payload));
        }
        else
        {
            if (Application.Current?.Dispatcher is not null)
            {
                // The timer and its tick handler are created only when no timer exists. A later
                // delayed call while one is pending only restarts the countdown.
                if (_messageTimer is null)
                {
                    _messageTimer = Application.Current.Dispatcher.CreateTimer();
                    _messageTimer.Interval = TimeSpan.FromMilliseconds(delayTimeMs);
                    _messageTimer.Tick += (_, _) => MessageTimerTick(payload);
                }
                _messageTimer?.Stop();
                _messageTimer?.Start();
            }
        }
    }

    /// <summary>
    /// The name is set before the revision, so Is505 and Is600 are updated first.
    /// </summary>
    public void SetHardware(string hardwareName, string hardwareRevision)
    {
        HardwareName = hardwareName;
        HardwareRevision = hardwareRevision;
    }

    /// <summary>
    /// Chooses the starting memory index. The default is 0. The looper-last-active preference reads
    /// a SETUP value from the system file and adds one. The editor-last-active preference then
    /// overrides that value when both are on. An index outside the collection selects nothing.
    /// Failures are stored in LastException.
    /// </summary>
    private void SetInitialMemoryLocation()
    {
        try
        {
            if (_memoryList?.Count == 0) return;
            var lastActive = 0;

            if (CommonObjectService.ViewModel.OnConnectOpenLooperLastActive)
            {
                if (HasSystemFile) lastActive = SystemFile.GetRcValue("sys", "SETUP", "A").Value + 1;
            }

            if (CommonObjectService.ViewModel.OnConnectOpenEditorLastActive)
            {
                if (HasEditorFile) lastActive = EditorFile.LastActiveMemory;
            }

            // Example: with 12 memories, indexes 0 to 11 are selected and 12 is ignored.
            if (MemoryCollection.Count > 0 && lastActive <= MemoryCollection.Count - 1)
            {
                var rcFile = MemoryCollection[lastActive];
                SelectedMemoryLocation = rcFile;
            }
        }
        catch (Exception ex)
        {
            LastException = ex;
        }
    }

    /// <summary>
    /// Selects the memory whose Id matches. Guid.Empty clears the field directly, without
    /// deselecting, stopping audio or raising a notification. An unknown id gives null, which the
    /// setter ignores.
    /// </summary>
    public void SetSelectedMemoryLocation(Guid id)
    {
        if (id.Equals(Guid.Empty))
        {
            _selectedMemoryLocation = null;
            return;
        }
        
        SelectedMemoryLocation = MemoryCollection.FirstOrDefault(rcFile => rcFile.Id.Equals(id));
    }

	/// <summary>
	/// Per-key flags that mark values as controlled by the system file. The first SetSystemPref
	/// call for a key only records the flag.
	/// </summary>
	public Dictionary<string, bool> SystemPrefs = new();

    /// <summary>
    /// Records whether a key is system-controlled. A new key is only stored. For an existing key,
    /// the new value is also applied to each matching value, compared case-insensitively, in every
    /// memory in MemoryList that is already initialized.
    /// </summary>
    public void SetSystemPref(string arg, bool blnSystem)
    {
        if (!SystemPrefs.TryGetValue(arg, out var _))
        {
            SystemPrefs.Add(arg, blnSystem);
        }
        else
        {
            SystemPrefs[arg] = blnSystem;
            foreach (var memLoc in MemoryList)
            {
                if (memLoc.IsInitialized)
                {
                    foreach (var rcValue in memLoc.AllValues)
                    {
                        if (rcValue.SystemKey is null) continue;
                        if (rcValue.SystemKey.Equals(arg, StringComparison.InvariantCultureIgnoreCase))
                        {
                            rcValue.IsSystemControlled = blnSystem;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Moves the selected memory to the front of Recents, removing any earlier entry. It also
    /// writes the memory's id to the editor file's LastActiveMemory, but only when an editor file
    /// exists and the value differs.
    /// </summary>
    private void UpdateRecents()
    {
        if (_selectedMemoryLocation is null) return;

        if (Recents.Contains(_selectedMemoryLocation))
            Recents.Remove(_selectedMemoryLocation);
        
        Recents.Insert(0, _selectedMemoryLocation);

        if (!HasEditorFile || EditorFile.LastActiveMemory == _selectedMemoryLocation.MemoryId) return;

        EditorFile.LastActiveMemory = _selectedMemoryLocation.MemoryId;
    }

    /// <summary>
    /// Validates a connect path and resolves the ROLAND, DATA and WAVE folders. It then probes the
    /// mount by reading the system file, or listing DATA when there is no system file, and by
    /// writing and deleting a small probe file within three seconds. Each failure sets
    /// LastException and returns with ValidDirectories still false; the probe failures also set
    /// IsZombieMount.
    /// </summary>
    public void ValidatePaths(string locationPath)
    {
        ValidDirectories = false;

        if (string.IsNullOrEmpty(locationPath)) return;

        // The folder check is retried by CommonObjectService before the path is declared missing.
        if (!CommonObjectService.DirectoryExistsWithRetry(locationPath, maxRetries: 6, delayMs: 500))
        {
            LastException = new Exception($"{locationPath} directory does not exist!");
            CommonObjectService.LogMessage(NotifyMessageLevel.Error, "ValidatePaths failed", LastException);
            return;
        }

        // the connected folder may be the ROLAND folder itself or its parent
        var dirTest = Path.Combine(locationPath, "DATA");
        // Example: a selected folder "X/ROLAND" that contains DATA is used as the root as it is,
        // while a selected folder "X" resolves to "X/ROLAND".
        RootFolderPath = Directory.Exists(dirTest) ? locationPath : Path.Combine(locationPath, "ROLAND");

        // DATA and WAVE are always resolved under the chosen root, even before the root has been
        // checked to exist.
        DataFolderPath = Path.Combine(RootFolderPath, "DATA");
        WaveFolderPath = Path.Combine(RootFolderPath, "WAVE");

        if (!Directory.Exists(RootFolderPath))
        {
            LastException = new Exception("Cannot find the ROLAND directory in the connected folder!");
            CommonObjectService.LogMessage(NotifyMessageLevel.Error, "ValidatePaths failed", LastException);
            return;
        }

        if (!Directory.Exists(DataFolderPath))
        {
            LastException = new Exception("Cannot find the DATA directory in the connected folder!");
            CommonObjectService.LogMessage(NotifyMessageLevel.Error, "ValidatePaths failed", LastException);
            return;
        }

        if (!Directory.Exists(WaveFolderPath))
        {
            LastException = new Exception("Cannot find the WAVE directory in the connected folder!");
            CommonObjectService.LogMessage(NotifyMessageLevel.Error, "ValidatePaths failed", LastException);
            return;
        }

        // ---- Mount-level sanity check -------------------------------------------------
        // A zombie mount lists DATA entries via FS metadata but file reads fail.
        // Reading a file from DATA exercises the real filesystem, and a small write probe
        // on the drive itself proves the drive accepts writes.
        try
        {
            // Reading one byte forces a real file read, not just a metadata lookup.
            var probeFile = Path.Combine(DataFolderPath, "SYSTEM1.RC0");
            if (File.Exists(probeFile))
            {
                using var fs = new FileStream(probeFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                fs.ReadByte();
            }
            else
            {
                // No system file? At least touch the directory itself.
                var ents = Directory.EnumerateFileSystemEntries(DataFolderPath).Take(1).ToList();
            }

            // Write probe: prove the drive accepts writes before we commit to using it.
            // Bounded so a hanging drive write does not block the connect.
            var writeProbeFile = Path.Combine(DataFolderPath, "._rceditor_probe");
            // The probe is written and deleted on a pool thread so that the wait below can be
            // bounded.
            var writeTask = Task.Run(() =>
            {
                File.WriteAllText(writeProbeFile, "1");
                try { File.Delete(writeProbeFile); } catch { /* best effort */ }
            });
            // The wait blocks the calling thread for up to three seconds. A task that times out is
            // left running.
            var completed = writeTask.Wait(TimeSpan.FromSeconds(3));
            if (!completed)
            {
                LastException = new Exception("Drive timed out during write test (zombie mount). Eject and reconnect the looper.");
                IsZombieMount = true;
                CommonObjectService.LogMessage(NotifyMessageLevel.Warning, "ValidatePaths: write probe timed out — treating as zombie");
                return;
            }

            if (writeTask.IsFaulted)
            {
                // The inner exception is unwrapped from the AggregateException and kept as the
                // cause.
                LastException = new Exception("Drive is not writable (zombie mount). Eject and reconnect the looper.", writeTask.Exception?.InnerException);
                IsZombieMount = true;
                CommonObjectService.LogMessage(NotifyMessageLevel.Warning, "ValidatePaths: write probe failed — treating as zombie");
                return;
            }
        }
        catch (Exception probeEx)
        {
            // Any exception from the read or directory probe means the mount is treated as a
            // zombie.
            LastException = new Exception("Drive appears mounted but files are not readable. Eject and reconnect the looper.", probeEx);
            IsZombieMount = true;
            CommonObjectService.LogMessage(NotifyMessageLevel.Error, "ValidatePaths mount probe failed", LastException);
            return;
        }

        // Reached only after every folder check and mount probe has passed.
        ValidDirectories = true;
    }
    
    #region Compare

    /// <summary>
    /// Exposes the live compare list, not a copy.
    /// </summary>
    public System.Collections.Generic.List<RcFile> CompareRcFiles => _compareRcFiles;
    
    /// <summary>
    /// Moves or inserts the memory at the front of the compare list, so it is compared first. The
    /// notification reports the new count, with "s" added for any count other than one.
    /// </summary>
    internal void CompareSetFirst(RcFile rcFile)
    {
        if (_compareRcFiles.Contains(rcFile)) _compareRcFiles.Remove(rcFile);
        _compareRcFiles.Insert(0, rcFile);
        string suffix = _compareRcFiles.Count == 1 ? string.Empty : "s";
        SendNotificationMessage(
            NotifyMessageLevel.Information,
            $"Compare: [{rcFile.Name}] set first to compare. ({_compareRcFiles.Count} location{suffix} in compare list)");
    }

    /// <summary>
    /// Appends the memory only when it is not already in the compare list, so the list never holds
    /// duplicates.
    /// </summary>
    internal void CompareAdd(RcFile rcFile)
    {
        if (!_compareRcFiles.Contains(rcFile)) _compareRcFiles.Add(rcFile);
        string suffix = _compareRcFiles.Count == 1 ? string.Empty : "s";
        SendNotificationMessage(
            NotifyMessageLevel.Information,
            $"Compare: [{rcFile.Name}] added. ({_compareRcFiles.Count} location{suffix} in compare list)");
    }

    /// <summary>
    /// Removes the memory if present. The notification is sent either way, with the remaining
    /// count.
    /// </summary>
    internal void CompareRemove(RcFile rcFile)
    {
        if (_compareRcFiles.Contains(rcFile)) _compareRcFiles.Remove(rcFile);
        string suffix = _compareRcFiles.Count == 1 ? string.Empty : "s";
        SendNotificationMessage(
            NotifyMessageLevel.Information,
            $"Compare: [{rcFile.Name}] removed. ({_compareRcFiles.Count} location{suffix} remaining in compare list)");
    }

    internal void CompareClear()
    {
        _compareRcFiles.Clear();
        SendNotificationMessage(
            NotifyMessageLevel.Information,
            "Compare: All locations cleared");
    }

    /// <summary>
    /// Starts compare-document generation on the view model without awaiting it.
    /// </summary>
    internal void CompareRun()
    {
        CommonObjectService.ViewModel.GenerateCompareDocumentAsync();
    }
    
    private List<RcFile> _compareRcFiles = [];
    
    #endregion

    #region service-backed helpers

    /// <summary>
    /// Routes a message to the injected notification service when there is one, and otherwise to
    /// CommonObjectService.LogMessage.
    /// </summary>
    private void LogNotificationMessage(NotifyMessageLevel level, string message, Exception exception = null)
    {
        if (_notificationService is not null)
        {
            _notificationService.SendNotificationMessage(level, message, exception);
            return;
        }

        CommonObjectService.LogMessage(level, message, exception);
    }

    /// <summary>
    /// Fallback order: the connection service first, then the view model, then "RC-600".
    /// </summary>
    private string GetHardwareName()
    {
        return _hardwareConnectionService?.HardwareName ?? CommonObjectService.ViewModel?.HardwareName ?? "RC-600";
    }

    /// <summary>
    /// Same fallback order as the name, ending in an empty string.
    /// </summary>
    private string GetHardwareRevision()
    {
        return _hardwareConnectionService?.HardwareRevision ?? CommonObjectService.ViewModel?.HardwareRevision ?? string.Empty;
    }

    /// <summary>
    /// Section syncing is off when there is no view model.
    /// </summary>
    private bool GetSyncLocationSections()
    {
        return CommonObjectService.ViewModel?.SyncLocationSections ?? false;
    }

    /// <summary>
    /// False when there is no view model.
    /// </summary>
    private bool GetHasAssociatedEditorWav()
    {
        return CommonObjectService.ViewModel?.HasAssociatedEditorWav ?? false;
    }

    #endregion
}
