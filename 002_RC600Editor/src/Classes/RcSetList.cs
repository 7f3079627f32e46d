/*
 * Manages one numbered set list kept in a folder. Its DATA subfolder holds each memory as a
 * MEMORYnnnA.RC0/MEMORYnnnB.RC0 pair, and its WAVE subfolder holds the memory's wav folders nnn_1
 * to nnn_6. Name, description and folder are stored in preferences keyed by the number, and
 * assigning Location starts FetchEntries, which builds one entry per A file. DoDrop copies a
 * memory from another folder into a new or targeted slot. Reorders, deletions and sorting change
 * Entries first, then call ReBaseDirectories to rename files and wav folders and patch id
 * attributes to match positions.
 */
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json.Linq;
using RC600_Editor.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Input;
namespace RC600_Editor.Classes
{
   /// <summary>
   /// Raises PropertyChanged for its own bindable state and, through Entry_PropertyChanged, for
   /// SelectedCount whenever a subscribed entry's selection changes.
   /// </summary>
   public class RcSetList : INotifyPropertyChanged
   {
      #region Constructor

      /// <summary>
      /// The number forms the preference keys setlist{n}_name, setlist{n}_description and
      /// setlist{n}_location, so it must be stored before InitializeAsync reads settings; the
      /// constructor itself touches no files.
      /// </summary>
      public RcSetList(int setListNumber)
      {
         InitCommands();
         _setListNumber = setListNumber;
      }
      #endregion Constructor

      #region MemberVariables

      int _setListNumber;
      string _description;
      ObservableCollection<IRcFile> _entries = [];
      bool _hasEntries;
      bool _hasLocation;
      bool _isConnectedDrive = false;
      /// <summary>
      /// Blocks a second DoDrop from starting while one is still copying files; DoDrop clears it in
      /// its finally block.
      /// </summary>
      bool _isDropping = false;
      string _location;
      string _name;
      /// <summary>
      /// Stops Reorder from starting while a reorder or rebase is running; ReBaseDirectories sets
      /// and clears it as well.
      /// </summary>
      bool _isReOrdering = false;
      bool _isBusy = false;
      /// <summary>
      /// Read probes a file with a shared read-only open, Exclusive with a read/write open that
      /// allows no sharing; IsFileLocked does the mapping.
      /// </summary>
      private enum FileLockLevel
      {
         Read,
         Exclusive
      }
      #endregion MemberVariables

      #region Properties

      /// <summary>
      /// An unchanged value is ignored; a new value is written to preferences before listeners are
      /// told.
      /// </summary>
      public string Description
      {
         get
         {
            return _description;
         }
         set
         {
            if (_description == value) return;
            _description = value;
            SaveSettings("Description");
            OnPropertyChanged("Description");
         }
      }

      /// <summary>
      /// The setter takes the collection as given; selection tracking through Entry_PropertyChanged
      /// is wired only for items that FetchEntries adds.
      /// </summary>
      public ObservableCollection<IRcFile> Entries
      {
         get
         {
            return _entries;
         }
         set
         {
            _entries = value;
            OnPropertyChanged("Entries");
         }
      }

      /// <summary>
      /// Not derived from Entries automatically; each method that adds or removes entries sets it
      /// from Entries.Count afterwards.
      /// </summary>
      public bool HasEntries
      {
         get
         {
            return _hasEntries;
         }
         set
         {
            _hasEntries = value;
            OnPropertyChanged("HasEntries");
         }
      }

      /// <summary>
      /// Set only by OnLocationChanged: true when Location is non-empty and names an existing
      /// directory.
      /// </summary>
      public bool HasLocation
      {
         get
         {
            return _hasLocation;
         }
         set
         {
            _hasLocation = value;
            OnPropertyChanged("HasLocation");
         }
      }

      /// <summary>
      /// Set around long file operations, usually through RunOnUiAsync so bound controls update on
      /// the main thread.
      /// </summary>
      public bool IsBusy
      {
         get
         {
            return _isBusy;
         }
         set
         {
            _isBusy = value;
            OnPropertyChanged("IsBusy");
         }
      }

      public bool IsConnectedDrive
      {
         get
         {
            return _isConnectedDrive;
         }
         set
         {
            _isConnectedDrive = value;
            OnPropertyChanged("IsConnectedDrive");
         }
      }

      /// <summary>
      /// Holds the most recent exception caught in this class, including ones that are only logged
      /// or swallowed.
      /// </summary>
      public Exception LastException { get; private set; }

      /// <summary>
      /// Assigning a different value raises the change and then runs OnLocationChanged, which saves
      /// it and may start a reload; assigning the same value does nothing.
      /// </summary>
      public string Location
      {
         get
         {
            return _location;
         }
         set
         {
            if (_location != value)
            {
               _location = value;
               OnPropertyChanged("Location");
               OnLocationChanged();
            }

         }
      }

      /// <summary>
      /// Recomputes HasLocation and the DATA and WAVE paths from the new location, saves it, and
      /// starts FetchEntries without awaiting it when the folder exists. Exceptions thrown here
      /// synchronously go to LastException and an error notification.
      /// </summary>
      private void OnLocationChanged()
      {
         try
         {
            HasLocation = !string.IsNullOrEmpty(_location) && Directory.Exists(_location);
            DataFolderPath = Path.Combine(_location, "DATA");
            WaveFolderPath = Path.Combine(_location, "WAVE");
            SaveSettings("Location");
            if (HasLocation)
            {
               // The discard plus an OnlyOnFaulted continuation lets the setter return at once
               // while a failed background load is still logged rather than left unobserved.
               _ = FetchEntries().ContinueWith(t => CommonObjectService.LogError(t.Exception?.Message, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
         }
         catch (Exception ex)
         {
            LastException = ex;
            CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Error, "Error setting location: " + ex.Message, ex, 0);
         }
      }

#pragma warning disable CS0108
      /// <summary>
      /// As with Description, an unchanged value is ignored and a new one is saved before
      /// PropertyChanged is raised.
      /// </summary>
      public string Name
#pragma warning restore CS0108
      {
         get
         {
            return _name;
         }
         set
         {
            if (_name != value)
            {
               _name = value;
               SaveSettings("Name");
               OnPropertyChanged("Name");
            }
         }
      }

      /// <summary>
      /// Counted on every read with no backing field, so its change must be raised by hand when
      /// selection or the list changes.
      /// </summary>
      public int SelectedCount
      {
         get
         {
            return Entries.Count(e => e.IsSelected);
         }
      }
      #endregion Properties

      #region Commands

      /// <summary>
      /// Created in InitCommands; it can always execute and opens the folder picker.
      /// </summary>
      public ICommand BrowseCommand
      {
         get;
         private set;
      }

      #endregion Commands

      #region INotifyPropertyChanged

      /// <summary>
      /// Both paths are Location combined with DATA or WAVE, recomputed in OnLocationChanged; they
      /// stay null until Location has changed once.
      /// </summary>
      public string DataFolderPath { get; private set; }

      public string WaveFolderPath { get; private set; }

      public event PropertyChangedEventHandler PropertyChanged;
      #endregion INotifyPropertyChanged

      #region Public Methods

      /// <summary>
      /// Loads persisted settings; the Location assignment inside GetSettings starts the entry load
      /// in the background, so this returns before entries are present.
      /// </summary>
      public async Task InitializeAsync()
      {
         GetSettings();
         await Task.CompletedTask;
      }

      /// <summary>
      /// Uses a fresh token, so the picker cannot be cancelled from here.
      /// </summary>
      private async Task Browse()
      {
         await PickFolder(new CancellationToken());
      }

      /// <summary>
      /// Removes leftover *.tmp files from the set list folder before each load; does nothing when
      /// the folder is missing.
      /// </summary>
      private void CleanUp()
      {
         if (Directory.Exists(Location))
            CommonObjectService.DeleteFiles(Location, "*.tmp");
      }

      /// <summary>
      /// Removes one entry from the list, then deletes its A and B files and every wav folder whose
      /// name starts with its three-digit memory number. With rebase set, later entries move one
      /// number down: of five entries, deleting index 2 leaves four, and ReBaseDirectories(2, 3)
      /// renames memories 004 and 005 to 003 and 004. Errors go to HandleError, and HasEntries is
      /// refreshed either way.
      /// </summary>
      internal async Task DeleteItem(IRcFile item, bool rebase = false)
      {
         try
         {
            // The index is read before removal because the entries after it shift down by one once
            // the item is gone.
            int currentIndex = Entries.IndexOf(item);
            await RunOnUiAsync(() => Entries.Remove(item));
            if (File.Exists((item as RcSetListEntry)?.FileNameA))
               File.Delete(((RcSetListEntry)item).FileNameA);

            if (File.Exists((item as RcSetListEntry)?.FileNameB))
               File.Delete(((RcSetListEntry)item).FileNameB);

            string wavDirSearch = (item as RcSetListEntry).MemoryNumber.PadLeft(3, '0') + "_*"; //<-- need to delete ALL the wav dirs for this memory.
            DeleteWavDirectories(wavDirSearch);

            if (rebase)
            {
               int maxIndex = Entries.Count - 1;
               // Deleting the last entry leaves currentIndex past maxIndex, so there is nothing
               // after it to renumber.
               if (currentIndex <= maxIndex)
                  await ReBaseDirectories(currentIndex, maxIndex);

            }
         }
         catch (Exception ex)
         {
            HandleError(ex);
         }
         await RunOnUiAsync(() => HasEntries = (Entries.Count) > 0);
      }

      /// <summary>
      /// Deletes every entry one by one without rebasing, then sweeps any remaining .RC0 files from
      /// DATA and every folder in WAVE, so files that were not in the list are removed too.
      /// </summary>
      internal async Task DeleteAll()
      {
         try
         {
            // A copy is iterated because DeleteItem removes items from Entries while the loop
            // runs.
            List<IRcFile> items = [.. Entries];
            foreach (var item in items)
               await DeleteItem(item);

            //load the DATA folder, do a search for .RC0 files, delete all
            CommonObjectService.DeleteFiles(DataFolderPath, "*.RC0");
            DeleteWavDirectories();
            await RunOnUiAsync(() => HasEntries = (Entries.Count) > 0);
         }
         catch (Exception ex)
         {
            HandleError(ex);
         }
      }

      /// <summary>
      /// Deletes matching top-level folders under WaveFolderPath recursively; with no pattern every
      /// folder there goes. A missing WAVE folder makes GetDirectories throw, which the callers in
      /// this class catch.
      /// </summary>
      public void DeleteWavDirectories(string searchPattern = null)
      {
         List<string> dirs = searchPattern is not null
            ? Directory.GetDirectories(WaveFolderPath, searchPattern, SearchOption.TopDirectoryOnly).ToList()
            : Directory.GetDirectories(WaveFolderPath).ToList();

         foreach (string dir in dirs)
         {
            Directory.Delete(dir, true);
         }
      }

      /// <summary>
      /// Deletes every selected entry without per-item rebasing, then rebases once from the first
      /// selected position to the end. Example: of six entries with indices 1 and 4 selected, four
      /// remain and ReBaseDirectories(1, 3) renumbers everything from old position 1 onward.
      /// </summary>
      internal async Task DeleteSelected()
      {
         try
         {
            // Where keeps list order, so selected[0] is the earliest selected entry.
            var selected = Entries.Where(e => e.IsSelected).ToList();
            if (selected.Count == 0) return;

            int rebaseFrom = Entries.IndexOf(selected[0]);

            foreach (var item in selected)
               await DeleteItem(item);

            if (Entries.Count > 0)
            {
               await ReBaseDirectories(rebaseFrom, Entries.Count - 1);
            }
         }
         catch (Exception ex)
         {
            HandleError(ex);
         }
         await RunOnUiAsync(() => HasEntries = (Entries.Count) > 0);
      }

      /// <summary>
      /// Copies a memory from another folder into this set list, either over targetMl's slot or
      /// after the highest MemoryId. A memory already in this DATA folder is reordered instead.
      /// Wavs are swapped in first, then the XML goes to both the A and B file with its id changed
      /// to the target id, and finally the new entry replaces or joins the list.
      /// </summary>
      internal async Task DoDrop(IRcFile droppedMl, IRcFile targetMl)
      {
         try
         {
            // Without a valid folder, or while another drop is running, the drop is ignored.
            if (!HasLocation || _isDropping)
               return;

            _isDropping = true;

            if (!Directory.Exists(DataFolderPath)) Directory.CreateDirectory(DataFolderPath);
            if (!Directory.Exists(WaveFolderPath)) Directory.CreateDirectory(WaveFolderPath);

            string droppedFileName = droppedMl.FileName;
            int droppedMemoryId = droppedMl.MemoryId;

            bool isReplace = false;
            // A source in this DATA folder is one of this list's own memories, so only its
            // position changes.
            bool isReorder = Path.GetDirectoryName(droppedFileName) == DataFolderPath;

            if (isReorder)
            {
               // The early return still runs the finally block, which clears _isDropping and
               // IsBusy.
               await Reorder(Entries.IndexOf(droppedMl), Entries.IndexOf(targetMl));
               return;
            }

            int targetMemoryId;
            if (targetMl is not null)
            {
               targetMemoryId = targetMl.MemoryId;
               isReplace = true;
            }
            else
            {
               // Appending uses one past the largest MemoryId, or 0 for an empty list; MemoryId is
               // zero-based, so id 4 is written as MEMORY005.
               targetMemoryId = Entries.Count == 0 ? 0 : Entries.Max(e => e.MemoryId) + 1;
            }

            if (droppedMl is RcFile droppedRcFile)
            {
               // Playback of the source's wavs is stopped before they are checked for locks and
               // copied.
               droppedRcFile.StopAllWavs();
            }

            // A locked source wav ends the drop; HasLockedWavs has already sent the error
            // notification.
            if (HasLockedWavs(droppedMl.FileName, FileLockLevel.Exclusive))
            {
               return;
            }

            //paths.
            string targetMemoryName = $"MEMORY{(targetMemoryId + 1).ToString("000")}";
            // Example: targetMemoryId 4 gives MEMORY005A.RC0 and MEMORY005B.RC0 in DATA.
            string targetFileA = Path.Combine(DataFolderPath, targetMemoryName + "A.RC0");
            string targetFileB = Path.Combine(DataFolderPath, targetMemoryName + "B.RC0");

            // Also guard the wav to be overwritten
            if (HasLockedWavs(targetFileA, FileLockLevel.Exclusive))
               return;

            // ReplaceWavs runs on a worker thread; its exceptions come back through the await to
            // the catch below, before any RC0 file is written.
            await Task.Run(() => ReplaceWavs(droppedMl.FileName, targetFileA));

            string xml = File.ReadAllText(droppedFileName);
            // Only the exact text ' id="N"' with the source id is rewritten, e.g. id="2" becomes
            // id="7" when source id 2 is dropped on target id 7.
            xml = xml.Replace($" id=\"{droppedMemoryId}\"", $" id=\"{targetMemoryId}\"");

            // B receives the same XML as A, so both files of the pair hold the same memory.
            if (File.Exists(targetFileB)) File.Delete(targetFileB);
            File.WriteAllText(targetFileB, xml);

            if (File.Exists(targetFileA)) File.Delete(targetFileA);
            File.WriteAllText(targetFileA, xml);

            //add to list.
            RcSetListEntry target = new(this, targetFileA);
            // The list change runs on the UI thread; a replace keeps the target's position, an
            // append adds at the end.
            await RunOnUiAsync(() =>
            {
               if (isReplace)
                  Entries[Entries.IndexOf(targetMl)] = target;
               else
                  Entries.Add(target);
            });

            CommonObjectService.ViewModel.SendNotificationMessage(
                NotifyMessageLevel.Information,
                $"[{droppedMl.Name}] dropped on setlist [{Name}]"
            );
         }
         catch (Exception ex)
         {
            HandleError(ex);
         }
         finally
         {
            _isDropping = false;
            // HasEntries is refreshed on every path out of the method, the early returns included.
            HasEntries = Entries.Count > 0;
            await RunOnUiAsync(() => IsBusy = false);
         }
      }

      /// <summary>
      /// For an RC0 path such as &lt;root&gt;/DATA/MEMORY005A.RC0 it takes &lt;root&gt;/WAVE and
      /// the digits 005, then checks each .wav in folders matching 005_*. It stops at the first
      /// locked file, sends an error notification and returns true; no grandparent folder or no
      /// WAVE folder counts as unlocked.
      /// </summary>
      private bool HasLockedWavs(string fileLocation, FileLockLevel level = FileLockLevel.Exclusive)
      {
         var songDir = Directory.GetParent(fileLocation)?.Parent;
         if (songDir is null) return false;

         var wavPath = Path.Combine(songDir.FullName, "WAVE");
         if (!Directory.Exists(wavPath)) return false;

         // Substring(6, 3) relies on the MEMORYnnn naming; a shorter file name throws
         // ArgumentOutOfRangeException.
         var memoryId = Path.GetFileNameWithoutExtension(fileLocation)
                            .Substring(6, 3).PadLeft(3, '0');

         string[] wavFolders = Directory.GetDirectories(wavPath, memoryId + "_*");

         foreach (string wavFolder in wavFolders)
         {
            string[] wavFiles = Directory.GetFiles(wavFolder, "*.wav");
            foreach (string wavFile in wavFiles)
            {
               if (IsFileLocked(wavFile, level))
               {
                  CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Error, "WAV file is locked: " + wavFile);
                  return true;
               }
            }
         }
         return false;
      }

      /// <summary>
      /// Runs the action inline when no device platform is detected or when already on the main
      /// thread; otherwise it dispatches to the main thread and awaits. If the dispatcher reports
      /// it cannot find a main thread, the action runs inline on the current thread instead.
      /// </summary>
      private static async Task RunOnUiAsync(Action action)
      {
         if (DeviceInfo.Platform == DevicePlatform.Unknown)
         {
            action(); 
            return;
         }
         if (MainThread.IsMainThread)
         {
            action();
            return;
         }
         try
         {
            await MainThread.InvokeOnMainThreadAsync(action);
         }
         catch (InvalidOperationException ex) when (ex.Message.Contains("Unable to find main thread"))
         {
            action();
         }
      }

      /// <summary>
      /// Reloads Entries from DATA: creates DATA if needed, removes *.tmp leftovers, builds one
      /// entry per MEMORYnnnA.RC0 on a worker thread, then replaces the collection's contents on
      /// the UI thread. B files are not read here.
      /// </summary>
      public async Task FetchEntries()
      {
         try
         {
            CommonObjectService.LogMessage(NotifyMessageLevel.Information, $"Fetching Setlist entries [{Name}] ({_location})...");
            // When Location does not exist the method ends with Entries unchanged and HasEntries
            // false.
            HasEntries = false;
            await RunOnUiAsync(() => IsBusy = true);

            if (Directory.Exists(Location))
            {
               if (!Directory.Exists(DataFolderPath))
                  Directory.CreateDirectory(DataFolderPath);
               CleanUp();

               // Do all heavy file I/O + XML construction off the UI thread
               var tmpList = await Task.Run(async () =>
               {
                  // Sorted by path, so MEMORY001A.RC0 comes before MEMORY002A.RC0 and list order
                  // follows memory number.
                  var aFiles = Directory
                      .EnumerateFiles(DataFolderPath, "MEMORY???A.RC0").OrderBy(f => f)
                      .ToList();

                  var results = new List<RcSetListEntry>();
                  foreach (var file in aFiles)
                  {
                     // A file that fails to load is logged and skipped, so one bad memory does not
                     // stop the rest.
                     try { results.Add(new RcSetListEntry(this, file)); }
                     catch (Exception ex)
                     {
                        CommonObjectService.LogMessage(NotifyMessageLevel.Error,
                            $"Setlist: failed to load entry '{Path.GetFileName(file)}' — {ex.Message}");
                     }
                  }
                  return results;
               });

               // Only UI mutations come back on the UI thread
               await RunOnUiAsync(() =>
               {
                  Entries.Clear();
                  foreach (var entry in tmpList)
                  {
                     // The subscription lets each entry's selection changes update SelectedCount.
                     entry.PropertyChanged += Entry_PropertyChanged;
                     Entries.Add(entry);
                  }
                  HasEntries = Entries.Count > 0;
                  // SelectedCount has no setter to raise it, so its change is announced once the
                  // list is refilled.
                  OnPropertyChanged(nameof(SelectedCount));

                  var message = string.Format(LocalizationResourceManager.Instance.GetString("SETLIST_LOADED_LOGMESSAGE"), Name, Entries.Count);
                  CommonObjectService.LogMessage(NotifyMessageLevel.Information, message);
               });
            }
         }
         catch (Exception ex)
         {
            HandleError(ex);
         }
         finally
         {
            await RunOnUiAsync(() => IsBusy = false);
         }
      }

      /// <summary>
      /// Rebuilds a set-list entry's XML from its &lt;mem&gt;, &lt;ifx&gt; and &lt;tfx&gt; fragments.
      /// Each fragment is taken from the file's own content when present and parseable;
      /// otherwise the matching fragment of the factory-default XML for the file's hardware is used.
      /// </summary>
      /// <param name="corruptXml">
      /// The text content of the .RC0 file. May be <c>null</c> or empty.
      /// </param>
      /// <param name="filePath">
      /// Full path of the file, used to patch the id attribute of each fragment.
      /// </param>
      /// <returns>
      /// The healed XML string, or <c>null</c> if the file could not be healed.
      /// </returns>
      private async Task<string> HealSetListEntryXmlAsync(string corruptXml, string filePath)
      {
         try
         {
            // ── 1. Hardware name ──────────────────────────────────────────────────────
            // Read the hardware name from the file being healed, falling back to the
            // app's current hardware name.
            string hardwareFromFile = CommonObjectService.GetHardwareNameFromXml(corruptXml)
                                    ?? CommonObjectService.HardwareName;
            if (string.IsNullOrWhiteSpace(hardwareFromFile))
            {
               CommonObjectService.LogMessage(
                   NotifyMessageLevel.Warning,
                   "HealSetListEntryXmlAsync: hardware name could not be determined — healing aborted to avoid using wrong factory defaults.");
               return null;
            }
            string factoryXml = await CommonObjectService.MemoryResetXml(hardwareFromFile);
            if (string.IsNullOrWhiteSpace(factoryXml))
               return null; // model unknown — caller will treat file as unreadable

            // The factory XML is the fallback for every fragment that cannot be parsed from the file.
            string polishedFactory = RcFile.TurdPolish(factoryXml, isFactory: true);
            // An empty or whitespace file leaves polishedCorrupt null, so every fragment and the
            // envelope come from the factory document.
            string polishedCorrupt = string.IsNullOrWhiteSpace(corruptXml)
                ? null
                : RcFile.TurdPolish(corruptXml, isFactory: true);

            // ── 2. Extract and validate each fragment independently ───────────────────
            string memFrag = ExtractValidOrFallback("<mem ", "</mem>");
            string ifxFrag = ExtractValidOrFallback("<ifx ", "</ifx>");
            string tfxFrag = ExtractValidOrFallback("<tfx ", "</tfx>");

            if (string.IsNullOrWhiteSpace(memFrag) ||
                string.IsNullOrWhiteSpace(ifxFrag)   ||
                string.IsNullOrWhiteSpace(tfxFrag))
               return null; // cannot produce a usable file from any source

            // ── 3. Patch id="N" in every fragment to match the file's position ────────
            memFrag = CommonObjectService.PatchFragmentId(memFrag, filePath, "mem");
            ifxFrag = CommonObjectService.PatchFragmentId(ifxFrag, filePath, "ifx");
            tfxFrag = CommonObjectService.PatchFragmentId(tfxFrag, filePath, "tfx");

            // ── 4. Compose the final document ────────────────────────────────────────
            // Preserve the envelope (XML declaration + database open/close tags) from
            // the file when readable; fall back to factory otherwise.
            string envelopeSource = polishedCorrupt ?? polishedFactory;
            // The header is everything before the first '<mem ', the footer runs from
            // '</database>' to the end; rootStart must be above 0 so a header exists, and dbEnd
            // must follow it. Example: '<?xml ...?><database ...><mem id="3">...</database>' keeps
            // '<?xml ...?><database ...>' and '</database>'.
            int rootStart = envelopeSource.IndexOf("<mem ", StringComparison.Ordinal);
            int dbEnd     = envelopeSource.IndexOf("</database>", StringComparison.Ordinal);

            string header, footer;
            if (rootStart > 0 && dbEnd > rootStart)
            {
               header = envelopeSource[..rootStart];
               footer = envelopeSource[dbEnd..];
            }
            else
            {
               // Envelope not recoverable from the file — use factory wrapper.
               int fRootStart = polishedFactory.IndexOf("<mem ", StringComparison.Ordinal);
               int fDbEnd     = polishedFactory.IndexOf("</database>", StringComparison.Ordinal);
               // Both markers are expected in the factory document; if either is missing IndexOf
               // gives -1, slicing throws and the outer catch turns that into null.
               header = polishedFactory[..fRootStart];
               footer = polishedFactory[fDbEnd..];
            }

            // The fragments go in mem, ifx, tfx order between header and footer, one per line, and
            // the result is polished again with isFactory false.
            string healed = header + "\n" + memFrag + "\n" + ifxFrag + "\n" + tfxFrag + "\n" + footer;

            return RcFile.TurdPolish(healed, isFactory: false);

            // ── Local helpers ──────────────────────────────────────────────────────────

            // Extracts the fragment from the file's XML and validates it parses cleanly.
            // Falls back to the matching fragment from factory if missing OR invalid.
            string ExtractValidOrFallback(string startTag, string endTag)
            {
               // polishedCorrupt is captured from the enclosing method, so this helper sees the
               // polished file text or null.
               if (polishedCorrupt is not null)
               {
                  string candidate = XmlHelper.GetFragment(polishedCorrupt, startTag, endTag);
                  if (!string.IsNullOrWhiteSpace(candidate))
                  {
                     try
                     {
                        System.Xml.Linq.XElement.Parse(candidate);
                        return candidate; // Valid — use it
                     }
                     catch
                     {
                        // Present but corrupt — fall through to factory
                     }
                  }
               }
               // The warning is logged whenever the factory fragment is used, including when the
               // file had no content at all.
               CommonObjectService.LogMessage(
                   NotifyMessageLevel.Warning,
                   $"HealSetListEntry: '{startTag}' corrupt — substituting factory default.");
               return XmlHelper.GetFragment(polishedFactory, startTag, endTag);
            }
         }
         catch (Exception ex)
         {
            // Any failure in the steps above is logged and reported as null, the same as an
            // unhealable file.
            CommonObjectService.LogMessage(NotifyMessageLevel.Error, "HealSetListEntryXmlAsync: " + ex.Message);
            return null;
         }
      }

      /// <summary>
      /// Forwards only IsSelected changes from an entry, as a change of SelectedCount; other
      /// properties are ignored.
      /// </summary>
      private void Entry_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         if (e.PropertyName == nameof(IRcFile.IsSelected))
            OnPropertyChanged(nameof(SelectedCount));
      }

      /// <summary>
      /// Builds one line per selected entry's FileName, each ending in a newline, e.g. two selected
      /// files give 'path1\npath2\n', the format PasteLocations splits back. On error the text
      /// built so far is returned and the exception kept.
      /// </summary>
      public string GetSelectedClipText()
      {
         string clipText = string.Empty;
         try
         {
            var items = Entries.Where(e => e.IsSelected).ToList();
            foreach (var rcFile in items)
               clipText = clipText + rcFile.FileName + "\n";
         }
         catch (Exception ex)
         {
            LastException = ex;
         }
         return clipText;
      }

      private void GetSettings()
      {
         Name = Preferences.Default.Get($"setlist{_setListNumber}_name", string.Empty);
         Description = Preferences.Default.Get($"setlist{_setListNumber}_description", string.Empty);
         Location = Preferences.Default.Get($"setlist{_setListNumber}_location", string.Empty);

         // Directory.Exists is false for an empty string too, so a set list with no stored folder
         // also loses its name and description; the setters write the cleared values back to
         // preferences.
         if (!Directory.Exists(Location))
         {
            Location = string.Empty;
            Description = string.Empty;
            Name = string.Empty;
         }
      }

      /// <summary>
      /// Records the exception, shows an error notification and clears IsBusy without waiting, so a
      /// failed operation does not leave the UI busy.
      /// </summary>
      private void HandleError(Exception ex)
      {
         LastException = ex;
         string errorMessage = "Error caught during Setlist action. " + ex.Message;
         CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Error, errorMessage, ex);
         _ = RunOnUiAsync(() => IsBusy = false);
      }

      private void InitCommands()
      {
         BrowseCommand = new Command(async () => await Browse(), () => true);
      }

      /// <summary>
      /// newIndex is an offset from the current position, and the result wraps at the list ends.
      /// Example: with five entries, +1 from index 4 gives 5, which wraps to 0, and -1 from index 0
      /// wraps to 4. Reorder then moves the entry and renumbers the span between.
      /// </summary>
      internal async Task MoveUpDown(IRcFile rcFile, int newIndex)
      {
         try
         {
            await RunOnUiAsync(() => IsBusy = true);
            int currentIndex = _entries.IndexOf(rcFile);
            newIndex = currentIndex+newIndex;
            if (newIndex >= _entries.Count)
               newIndex = 0;

            if (newIndex < 0)
               newIndex = _entries.Count - 1;

            await Reorder(currentIndex, newIndex);
         }
         catch (Exception ex)
         {
            HandleError(ex);
         }
         finally
         {
            await RunOnUiAsync(() => IsBusy = false);
         }
      }

      /// <summary>
      /// CallerMemberName fills the name when this is called from a property; other callers pass it
      /// explicitly.
      /// </summary>
      public void OnPropertyChanged([CallerMemberName] string name = "")
      {
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
      }

      /// <summary>
      /// Pastes paths in the GetSelectedClipText format after a confirmation dialog, sending each
      /// existing file through DoDrop. With a target, the first path replaces it, each later path
      /// replaces the next entry, and paths beyond the list end are appended. Example: three paths
      /// pasted on index 3 of five entries replace 3 and 4 and append the third.
      /// </summary>
      internal async Task PasteLocations(object sender, string clipText)
      {
         if (string.IsNullOrEmpty(clipText)) return;
         try
         {
            await RunOnUiAsync(() => IsBusy = true);
            int targetIndex = -1;
            IRcFile targetRcFile = null;
            if (sender is IRcFile rcFile)
            {
               targetRcFile = rcFile;
               targetIndex = Entries.IndexOf(targetRcFile);
            }

            // Empty pieces, such as the one after the trailing newline, are dropped before
            // counting.
            var fileLocations = clipText.Split('\n').Where(fl => !string.IsNullOrEmpty(fl)).ToList();
            int fCount = fileLocations.Count;
            string message;
            if (fCount == 1 && targetRcFile is not null)
               message = $"Replace memory '{targetRcFile.Name.Trim()}' with clipboard location: {Path.GetFileName(fileLocations[0])}?";
            else if (fCount > 1 && targetRcFile is not null)
               message = $"Paste in these {fCount} memory locations starting at memory: '{targetRcFile.Name.Trim()}'?";
            else if (fCount == 1 && targetRcFile is null)
               message = $"Paste in clipboard location: " + Path.GetFileName(fileLocations[0]) + "?";
            else
               message = $"Paste in these {fCount} memory locations?";

            bool blnAction = await DialogService.DisplayAlert("paste?", message, "yes", "no", false, true);
            bool abort = false;
            if (blnAction)
            {
               foreach (string fileLocation in fileLocations)
               {
                  if (abort) break;
                  // Paths that no longer exist are skipped without a message.
                  if (File.Exists(fileLocation))
                  {
                     // The entry is built with no owning set list, just to read its folder and
                     // hand it to DoDrop.
                     RcSetListEntry droppedMl = new(null, fileLocation);
                     // A path already in this DATA folder ends the whole paste after an alert,
                     // rather than reordering as a drag within the list would.
                     if (droppedMl.DirectoryPath == DataFolderPath)
                     {
                        message = "The entry(s) you are pasting already belong to the '"+Name+"' setlist";
                        await DialogService.DisplayAlert("you can't do that", message, "ok",  false);
                        abort= true;
                     }
                     else 
                     {
                        await DoDrop(droppedMl, targetRcFile);
                        // Without a target every path is appended, so there is no index to
                        // advance.
                        if (targetRcFile is null)
                        {
                           continue;
                        }
                        targetIndex++;
                        targetRcFile = targetIndex <= Entries.Count-1 ? Entries[targetIndex] : null;
                     }
                  }
               }
            }
         }
         catch (Exception ex)
         {
            HandleError(ex);
         }
         finally
         {
            await RunOnUiAsync(() => IsBusy = false);
         }
      }

      private async Task PickFolder(CancellationToken cancellationToken)
      {
         try
         {
            // The picker runs on the main thread; a result with no Folder leaves everything
            // unchanged.
            var folder = await MainThread.InvokeOnMainThreadAsync(()
                     => FolderPicker.Default.PickAsync(cancellationToken));

            if (folder.Folder is not null)
            {
               // An empty name is filled from the picked folder's name; an existing name is kept.
               if (string.IsNullOrWhiteSpace(Name))
                  Name = folder.Folder.Name;

               string location = folder.Folder.Path;
               bool exists = Directory.Exists(location);
               if (exists)
               {
                  try
                  {
                     // A folder already used by another set list is refused with a dialog and
                     // nothing changes.
                     if (CommonObjectService.ViewModel.SetListAlreadyConnected(location))
                     {
                        await DialogService.DisplayAlert("Setlist in use", "This location is already connected to another setlist, please choose a diferent location.","ok",false);
                        return;
                     }

                     // Walks up to the folder directly beneath the drive root, giving up after 100
                     // steps. Example: E:/ROLAND/SETS/LIVE stops at ROLAND, which triggers the
                     // warning below.
                     DirectoryInfo dir = new(location);
                     int parentCount = 0;
                     while (dir.Parent?.FullName != dir.Root.FullName)
                     {
                        dir = dir.Parent;
                        parentCount++;
                        if (parentCount>100)
                           break;
                     }
                     string rootFolder = dir.Name;
                     if (rootFolder.Equals("ROLAND", StringComparison.OrdinalIgnoreCase))
                     {
                        // Proceeding is allowed once confirmed; cancel leaves Location as it was.
                        var blnAction = await DialogService.DisplayAlert("looper drive?",
                            "Root folder = 'ROLAND'. You cannot create a setlist on your looper's core drive, are you sure you want to proceed?", "proceed","cancel",false,false);
                        if (!blnAction)
                           return;
                     }
                  }
                  catch (Exception ex)
                  {
                     // A failure in these checks is only recorded; the location is still assigned
                     // below.
                     LastException = ex;
                  }
               }

               // Assigning Location saves it, sets HasLocation and starts the entry load.
               Location = location;

               // The subfolders are created only when the location is an existing directory.
               if (HasLocation && !Directory.Exists(WaveFolderPath)) Directory.CreateDirectory(WaveFolderPath);
               if (HasLocation && !Directory.Exists(DataFolderPath)) Directory.CreateDirectory(DataFolderPath);
            }
         }
         catch (Exception ex)
         {
            LastException = ex;
            CommonObjectService.LogError("PickFolder error", ex);
         }
      }

      /// <summary>
      /// With askFirst, the picker opens only after the user agrees in a dialog.
      /// </summary>
      internal async Task PickFolder(bool askFirst)
      {
         if (askFirst)
         {
            var blnAction = await DialogService.DisplayAlert("create setlist?",
                    "This setlist does not have a folder, do you want to browse to one?","yes","no",false,true);
            if (!blnAction)
               return;
         }
         await PickFolder(new CancellationToken());
      }

      /// <summary>
      /// Opens the file with the access and sharing of the requested level and closes it at once.
      /// Any IOException counts as locked, which includes a missing file or folder since those
      /// exceptions derive from IOException; UnauthorizedAccessException is not one and reaches the
      /// caller.
      /// </summary>
      private static bool IsFileLocked(string filePath, FileLockLevel level = FileLockLevel.Exclusive)
      {
         FileAccess access = level == FileLockLevel.Read ? FileAccess.Read : FileAccess.ReadWrite;
         FileShare share = level == FileLockLevel.Read ? FileShare.Read : FileShare.None;
         try
         {
            using (File.Open(filePath, FileMode.Open, access, share))
            {
               return false; // Exclusive or Write lock succeeded
            }
         }
         catch (IOException)
         {
            return true;
         }
      }

      /// <summary>
      /// Renumbers all memories in the range [lowIndex..highIndex]:
      /// 1. Moves wav directories to match their new indices
      /// 2. Temp-renames file pairs to avoid collision during re-base
      /// 3. Moves temp-named files to final positions
      /// 4. Updates id attributes, FileName, MemoryNumber, MemoryName on entry objects
      /// </summary>
      internal async Task ReBaseDirectories(int lowIndex, int highIndex)
      {
         bool reloadRequired = false;
         try
         {
            if (Entries.Count == 0)
               return;

            // Indices are clamped into the list, so callers may pass a position just past the end,
            // as DeleteSelected can.
            lowIndex = Math.Clamp(lowIndex, 0, Entries.Count - 1);
            highIndex = Math.Clamp(highIndex, 0, Entries.Count - 1);

            // A single entry still needs renumbering when its file number is not its position.
            if (lowIndex == highIndex && Entries[lowIndex].MemoryId == lowIndex)
               return; // nothing to reorder

            // Callers may pass the range in either order.
            if (lowIndex > highIndex)
            {
               (lowIndex, highIndex) = (highIndex, lowIndex);
            }

            // _isReOrdering and IsBusy are cleared in the finally block on every exit, the early
            // returns below included.
            _isReOrdering = true;
            await RunOnUiAsync(() => IsBusy = true);

            // Guard: restore any orphaned TMP_ files left by a previous mid-move crash, and list
            // them again before anything is renumbered
            var orphans = Directory.GetFiles(DataFolderPath, "TMP_*");
            // Stripping the four-character prefix turns TMP_MEMORY003A.RC0 back into
            // MEMORY003A.RC0; after any restore the list is reloaded instead of renumbered.
            foreach (string orphan in orphans)
               File.Move(orphan, Path.Combine(DataFolderPath, Path.GetFileName(orphan)[4..]));
            if (orphans.Length > 0)
            {
               reloadRequired = true;
               return;
            }

            // Preflight lock check for all files in range
            for (int i = lowIndex; i <= highIndex; i++)
            {
               // A locked A or B file anywhere in the range throws before any file or folder
               // moves; the catch reports it and the finally reloads.
               var item = Entries[i];
               if (item is not RcSetListEntry ml) continue;

               if (IsFileLocked(ml.FileNameA, FileLockLevel.Exclusive) ||
                   IsFileLocked(ml.FileNameB, FileLockLevel.Exclusive))
                  throw new IOException("File is locked: " + ml.FileNameA);
            }

            // Move wav directories to match their new indices
            if (!MoveWavDirectories(lowIndex, highIndex))
               return; // nothing moved, nothing else to do

            //move the user's memory rc0 files. (yep they need moving too)
            var tmpMap = new Dictionary<string, string>();
            // First pass parks every A/B file in the range under a TMP_ name, so moving MEMORY003
            // to MEMORY002 cannot overwrite a MEMORY002 that has not moved yet.
            for (int i = lowIndex; i <= highIndex; i++)
            {
               var item = Entries[i];
               if (item is not RcSetListEntry ml) continue;

               string tmpA = Path.Combine(DataFolderPath, "TMP_" + Path.GetFileName(ml.FileNameA));
               string tmpB = Path.Combine(DataFolderPath, "TMP_" + Path.GetFileName(ml.FileNameB));
               File.Move(ml.FileNameA, tmpA, true);
               File.Move(ml.FileNameB, tmpB, true);

               int newOrdinal = i + 1;
               string newNo = newOrdinal.ToString("000");
               string oldNo = ml.MemoryNumber.PadLeft(3, '0');

               // Renumbers the file name by text replacement of the three-digit memory number, e.g.
               // TMP_MEMORY005A.RC0 at index 1 becomes MEMORY002A.RC0. The folder path is left as
               // it is, even where it contains the same three digits.
               tmpMap[tmpA] = Path.Combine(DataFolderPath, Path.GetFileName(ml.FileNameA).Replace(oldNo, newNo));
               tmpMap[tmpB] = Path.Combine(DataFolderPath, Path.GetFileName(ml.FileNameB).Replace(oldNo, newNo));
            }

            // Second pass: files take their final names only after every one of them is parked.
            foreach (var (tmp, final) in tmpMap)
               File.Move(tmp, final, true);

            // Rewrites the id attribute in each A file, copies the result over the B file, then
            // updates the entry object to its new position.
            for (int i = lowIndex; i <= highIndex; i++)
            {
               int newOrdinal = i + 1;
               string memName = $"MEMORY{newOrdinal.ToString("000")}";
               string aFile = Path.Combine(DataFolderPath, memName + "A.RC0");
               string bFile = Path.Combine(DataFolderPath, memName + "B.RC0");

               string xml = await File.ReadAllTextAsync(aFile);
               // Entries[i].MemoryId still holds the old id because the entry is updated only
               // below; old id 4 at index 1 turns ' id="4"' into ' id="1"'.
               xml = xml.Replace($" id=\"{Entries[i].MemoryId}\"", $" id=\"{i}\"");

               await File.WriteAllTextAsync(aFile, xml);
               await File.WriteAllTextAsync(bFile, xml);

               var item = Entries[i];
               if (item is RcSetListEntry entry)
               {
                  entry.MemoryId = i;
                  entry.FileName = aFile;
                  // memName[6..] is the three digits after MEMORY, e.g. 002.
                  entry.MemoryNumber = memName[6..];
                  entry.MemoryName = memName;
                  entry.IsBeingDragged = false;
                  entry.IsBeingDraggedOver = false;
               }
            }

            _isReOrdering = false;
            // A successful rebase also reloads, so the list reflects the files on disk.
            reloadRequired = true;
         }
         catch (Exception ex)
         {
            _isReOrdering = false;
            reloadRequired = true;
            HandleError(ex);
         }
         finally
         {
            // The reload rebuilds Entries from DATA after success and after an error alike.
            if (reloadRequired)
               await FetchEntries();

            _isReOrdering = false;
            await RunOnUiAsync(() => IsBusy = false);
         }
      }

      /// <summary>
      /// Renumbers wav directories in the range [lowIndex..highIndex] to match
      /// their ordinal position. Two-pass swap: Pass 1 moves everything to _TMP_REORDER
      /// to avoid collision; Pass 2 moves from _TMP_REORDER to final position.
      /// Deletes _TMP_REORDER on success, rolls back on failure.
      /// </summary>
      public bool MoveWavDirectories(int lowIndex, int highIndex)
      {
         if (Entries == null || Entries.Count == 0)
            return false;

         if (lowIndex > highIndex)
         {
            (lowIndex, highIndex) = (highIndex, lowIndex);
         }
         // Indices outside the list, checked after the swap, make this return false without
         // touching any folder.
         if (lowIndex < 0 || highIndex >= Entries.Count)
            return false;

         // The same folder as WaveFolderPath, derived again from _location.
         string waveRoot = Path.Combine(_location, "WAVE");
         string tempRoot = Path.Combine(waveRoot, "_TMP_REORDER");
         // The temporary folder sits inside WAVE, so every Directory.Move below stays on one
         // volume.
         Directory.CreateDirectory(tempRoot);

         // Track successfully moved pairs for rollback
         var movedPairs = new List<(string temp, string original)>();

         try
         {
            // ---- Preflight on source dirs ----
            for (int i = lowIndex; i <= highIndex; i++)
            {
               // Wav folders are named MemoryId + 1 in three digits plus slot 1 to 6, e.g.
               // MemoryId 4 uses 005_1 to 005_6; missing slots are skipped.
               int memId = Entries[i].MemoryId + 1;

               for (int s = 1; s <= 6; s++)
               {
                  string srcPath = Path.Combine(waveRoot, $"{memId:D3}_{s}");
                  if (!Directory.Exists(srcPath))
                     continue; // no assigned wavs for this slot, skip

                  // Check for locked wav files (DAW, phone > OTG cable)
                  string lockedFile = Directory.EnumerateFiles(srcPath, "*.wav")
                                               .FirstOrDefault(f => IsFileLocked(f));
                  if (lockedFile != null)
                     throw new IOException("File is locked: " + lockedFile);
               }
            }

            // ---- Pass 1: move everything to temp with CURRENT (original) name ----
            for (int i = lowIndex; i <= highIndex; i++)
            {
               // Pass 1 keeps each folder's old name inside the temp folder and records the pair
               // for rollback.
               int memId = Entries[i].MemoryId + 1;

               for (int s = 1; s <= 6; s++)
               {
                  string srcPath = Path.Combine(waveRoot, $"{memId:D3}_{s}");
                  if (!Directory.Exists(srcPath))
                     continue; // nothing to move for this slot

                  string tmpPath = Path.Combine(tempRoot, $"{memId:D3}_{s}");
                  // A stale folder of the same name in the temp folder is discarded first.
                  if (Directory.Exists(tmpPath))
                     Directory.Delete(tmpPath, true);

                  Directory.Move(srcPath, tmpPath);
                  movedPairs.Add((tmpPath, srcPath));
               }
            }

            // ---- Pass 2: move everything from temp to final position ----
            for (int i = lowIndex; i <= highIndex; i++)
            {
               // Example: after swapping entries at indices 1 and 2 with MemoryIds 2 and 1, pass 1
               // parks 003_s and 002_s, and pass 2 moves the parked 003_s to 002_s and the parked
               // 002_s to 003_s.
               int newMemId = (i + 1);                    // destination number
               int oldMemId = Entries[i].MemoryId + 1;    // source number

               for (int s = 1; s <= 6; s++)
               {
                  string tmpPath = Path.Combine(tempRoot, $"{oldMemId:D3}_{s}");
                  if (!Directory.Exists(tmpPath))
                     continue; // no assigned wavs for this slot, skip

                  string finalPath = Path.Combine(waveRoot, $"{newMemId:D3}_{s}");
                  // A folder still at the destination, one not parked in pass 1, is deleted and
                  // replaced.
                  if (Directory.Exists(finalPath))
                     Directory.Delete(finalPath, true);

                  Directory.Move(tmpPath, finalPath);
               }
            }

            // Success cleanup
            Directory.Delete(tempRoot, true);

            return true;
         }
         catch (Exception ex)
         {
            // Rollback: return successfully-moved dirs back to their original paths
            foreach (var (temp, original) in movedPairs)
            {
               // Rollback returns only folders still in the temp folder and only where the
               // original name is free; a failed rollback is logged, not rethrown.
               if (Directory.Exists(temp) && !Directory.Exists(original))
               {
                  try { Directory.Move(temp, original); }
                  catch (Exception rollbackEx)
                  {
                     CommonObjectService.LogError(
                         $"CRITICAL: Directory rollback failed {temp} -> {original}", rollbackEx);
                  }
               }
            }
            // The error is reported and false returned, so ReBaseDirectories stops without
            // renaming RC0 files.
            HandleError(ex);
            return false;
         }
         finally
         {
            // The temp folder is removed on every exit; a failure to remove it is only logged.
            if (Directory.Exists(tempRoot))
            {
               try { Directory.Delete(tempRoot, true); }
               catch (Exception cleanupEx)
               {
                  CommonObjectService.LogError(
                      $"Temp directory cleanup failed {tempRoot}", cleanupEx);
               }
            }
         }
      }

      /// <summary>
      /// Sorts by name, case-insensitive in the current culture with MemoryId breaking ties, moves
      /// entries into that order on the UI thread, then rebases the whole list so file numbers
      /// follow the new order.
      /// </summary>
      internal async Task ReIndexList()
      {
         if (Entries.Count == 0) return;
         var sorted = Entries
             .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
             .ThenBy(e => e.MemoryId)
             .ToList();

         await RunOnUiAsync(() =>
         {
            for (int i = 0; i < sorted.Count; i++)
            {
               // Positions before i already hold their sorted entries, so each Move only brings
               // the next one forward.
               int current = Entries.IndexOf(sorted[i]);
               if (current != i)
                  Entries.Move(current, i);
            }
         });

         // Full re-base: fix ids, rename files, rename wav folders
         await ReBaseDirectories(0, Entries.Count - 1);
      }

      /// <summary>
      /// Moves one entry in the collection, then rebases the span between its old and new index.
      /// Example: moving index 5 to index 2 rebases 2 to 5, so those four memories become 003 to
      /// 006.
      /// </summary>
      internal async Task Reorder(int oldIndex, int newIndex)
      {
         try
         {
            // A reorder that arrives while another is running is dropped.
            if (_isReOrdering) return;
            await RunOnUiAsync(() => IsBusy = true);
            _isReOrdering = true;

            if (newIndex == -1) // end of list
               newIndex = _entries.Count - 1;

            int lowIndex = Math.Min(oldIndex, newIndex);
            int highIndex = Math.Max(oldIndex, newIndex);

            await RunOnUiAsync(() =>
            {
               Entries.Move(oldIndex, newIndex);
            });

            await ReBaseDirectories(lowIndex, highIndex);
         }
         catch (Exception ex)
         {
            _isReOrdering = false;
            HandleError(ex);
         }
         finally
         {
            _isReOrdering = false;
            await RunOnUiAsync(() => IsBusy = false);
         }
      }

      /// <summary>
      /// Replaces all WAV files associated with the target memory by
      /// copying wav files from source memory directory to wav file for target memory directory.  
      /// </summary>
      private static void ReplaceWavs(string sourceMemoryLocation, string targetMemoryLocation)
      {
         // Both paths are RC0 files in a DATA folder, so two levels up is the set list folder with
         // its WAVE subfolder; a path without those parents throws ArgumentException.
         var sourceParent = Directory.GetParent(sourceMemoryLocation)?.Parent
             ?? throw new ArgumentException("Bad source path.", nameof(sourceMemoryLocation));

         var targetParent = Directory.GetParent(targetMemoryLocation)?.Parent
             ?? throw new ArgumentException("Bad target path.", nameof(targetMemoryLocation));

         string sourceWaveRoot = Path.Combine(sourceParent.FullName, "WAVE");
         string targetWaveRoot = Path.Combine(targetParent.FullName, "WAVE");

         // The three characters after MEMORY give the folder prefix, e.g. MEMORY005A gives 005.
         string sourceId = Path.GetFileNameWithoutExtension(sourceMemoryLocation).Substring(6, 3);
         string targetId = Path.GetFileNameWithoutExtension(targetMemoryLocation).Substring(6, 3);

         // A uniquely named staging folder inside the target WAVE keeps the later moves on one
         // volume and separate from other staging runs.
         string stagingRoot = Path.Combine(targetWaveRoot, $"__STAGING_{Guid.NewGuid():N}");
         Directory.CreateDirectory(stagingRoot);

         // Track what we moved so we can rollback on failure.
         var stagedPairs = new List<(string stagedTarget, string finalTarget)>();
         var backupPairs = new List<(string backup, string original)>();

         try
         {
            // Build: source slot count can be zero. Copy only those present.
            for (int slot = 1; slot <= 6; slot++)
            {
               // Only target slots whose source slot exists are staged and swapped; other target
               // slots keep their folders. Files are copied under the target's name, e.g. source
               // 002_3 becomes staging 005_3.
               string srcPath = Path.Combine(sourceWaveRoot, $"{sourceId}_{slot}");
               if (!Directory.Exists(srcPath)) continue;

               string dstStagedPath = Path.Combine(stagingRoot, $"{targetId}_{slot}");
               Directory.CreateDirectory(dstStagedPath);

               // The card writes .WAV; the pattern matches either case on every file system.
               foreach (var file in Directory.EnumerateFiles(srcPath, "*.wav", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }))
               {
                  // Each staged folder starts empty, so a copy never meets an existing file there.
                  File.Copy(file, Path.Combine(dstStagedPath, Path.GetFileName(file)), overwrite: false);
               }

               stagedPairs.Add((dstStagedPath, Path.Combine(targetWaveRoot, $"{targetId}_{slot}")));
            }

            // Swap into place with backup then delete backup.
            foreach (var (stagedTarget, finalTarget) in stagedPairs)
            {
               // A locked wav in a destination folder ends the swap; slots already swapped are
               // restored from their backups in the catch.
               if (Directory.Exists(finalTarget))
               {
                  string locked = Directory.EnumerateFiles(finalTarget, "*.wav")
                                           .FirstOrDefault(f => IsFileLocked(f));
                  if (locked != null)
                     throw new IOException("Destination WAV is locked: " + locked);

                  // The old folder is kept as name__BACK, e.g. 005_3__BACK, so it can be restored
                  // on failure.
                  string backup = finalTarget + "__BACK";
                  if (Directory.Exists(backup)) Directory.Delete(backup, recursive: true);

                  Directory.Move(finalTarget, backup);
                  backupPairs.Add((backup, finalTarget));
               }

               Directory.Move(stagedTarget, finalTarget);
            }

            // Success: remove backups.
            foreach (var (backup, _) in backupPairs)
            {
               Directory.Delete(backup, recursive: true);
            }

            // remove staging root.
            Directory.Delete(stagingRoot, recursive: true);
         }
         catch
         {
            // Rollback: restore any backups.
            foreach (var (backup, original) in backupPairs)
            {
               // Whatever sits at the original name, such as a staged folder already moved in, is
               // deleted before the backup returns; the exception is then rethrown.
               if (Directory.Exists(original)) Directory.Delete(original, recursive: true);
               Directory.Move(backup, original);
            }
            throw;
         }
         finally
         {
            // Leftover staging and backup folders are removed on every exit; errors while removing
            // them are ignored.
            if (Directory.Exists(stagingRoot))
            {
               try { Directory.Delete(stagingRoot, recursive: true); } catch { /* ignore */ }
            }
            foreach (var (backup, _) in backupPairs)
            {
               if (Directory.Exists(backup))
               {
                  try { Directory.Delete(backup, recursive: true); } catch { /* ignore */ }
               }
            }
         }
      }

      /// <summary>
      /// Writes only the preference named by settingName under this set list's keys; any other name
      /// writes nothing. Errors are recorded and reported, not rethrown.
      /// </summary>
      private void SaveSettings(string settingName)
      {
         try
         {
            if (settingName == "Name")
               Preferences.Default.Set($"setlist{_setListNumber}_name", Name);

            if (settingName == "Description")
               Preferences.Default.Set($"setlist{_setListNumber}_description", Description);

            if (settingName == "Location")
               Preferences.Default.Set($"setlist{_setListNumber}_location", Location);
         }
         catch (Exception ex)
         {
            LastException = ex;
            CommonObjectService.ViewModel.SendNotificationMessage(NotifyMessageLevel.Error, "Error setting location: " + ex.Message, ex);
         }
      }

      /// <summary>
      /// For subscribed entries, each IsSelected change is forwarded by Entry_PropertyChanged as a
      /// SelectedCount change.
      /// </summary>
      internal void SelectAll()
      {
         foreach (var rcFile in Entries)
            rcFile.IsSelected = true;
      }

      /// <summary>
      /// Sends through the default WeakReferenceMessenger instead of the view model used elsewhere
      /// in this class.
      /// </summary>
      private static void SendNotification(NotifyMessageLevel level, string message)
      {
         var payload = new NotificationMessagePayload(level, message);
         var msg = new NotificationMessage(payload);
         WeakReferenceMessenger.Default.Send(msg);
      }

      internal void ClearSelected()
      {
         foreach (var rcFile in Entries)
            rcFile.IsSelected = false;
      }

      /// <summary>
      /// Puts the selected entries' paths on the clipboard in GetSelectedClipText format and
      /// notifies with a comma list of their names, cut to 120 characters plus '...'. Example: 30
      /// names of 8 characters make 298 characters with separators, so only the first 120 are
      /// shown.
      /// </summary>
      internal void CopySelected()
      {
         if (SelectedCount == 0) return;
         string notifyMessage = string.Empty;
         int selectedHit = 0;
         var selected = Entries.Where(e => e.IsSelected).ToList();
         foreach (var mb in selected)
         {
            selectedHit++;
            if (selectedHit == 1)
               notifyMessage = notifyMessage + mb.Name;
            else
               notifyMessage = notifyMessage + ", " + mb.Name;
         }

         if (notifyMessage.Length > 120)
            notifyMessage = notifyMessage.Substring(0, 120) + "...";

         string data = GetSelectedClipText();
         Clipboard.SetTextAsync(data);
         string message = $"{selectedHit} location(s) copied to clipboard: {notifyMessage}";
         SendNotification(NotifyMessageLevel.Information, message);
      }
   }

   #endregion Public Methods
}
