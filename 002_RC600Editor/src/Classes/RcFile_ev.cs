/*
 * Repairs and maintains one RC600 memory or system file held as XML text, and reacts to edits of
 * its values. IntegrityCheck_FxXml restores a missing ifx or tfx section from the reset XML and
 * writes the result to both the A and B files. IntegrityCheck_CountValues then bumps the hex count
 * in file B. Value edits reach the class as ValueBroadcastMessage through WeakReferenceMessenger,
 * which ReLoad registers. OnBroadcastOnChange then updates related values, reloads fx groups, sets
 * wav play levels or shows assign status. RebuildXml writes the parsed elements back into Xml, and
 * PopulateMemoryDetails gathers display text for memory listings.
 */
using Microsoft.Maui.ApplicationModel;
using MetroLog;
using RC600_Editor.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using RC600_Editor.Classes;
using RC600_Editor.ViewModels;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Messaging;
using System.Runtime.CompilerServices;

// ReSharper disable AssignNullToNotNullAttribute

namespace RC600_Editor.Classes
{
    /// <summary>
    /// This class encapsulates an RC600 Rc file: its settings, song, track and assign notes
    /// and the wav files of its tracks.
    /// </summary>
    public partial class RcFile : INotifyPropertyChanged, IRcFile
    {
        public bool MemoryManagerUpdate { get; internal set; }

        private void IntegrityCheck_FxXml()
        {
            // Only memory files carry ifx and tfx sections, so system files skip the whole check,
            // including the write to both files at the end.
            if (!IsMemoryFile) return;

            // The id attribute of the main element is parsed only while _memoryId still holds -1,
            // so an id already set is never overwritten here.
            if (_memoryId == -1)
            {
                var eventValue = MainElement.Attribute("id")?.Value;
                if (eventValue != null) MemoryId = int.Parse(eventValue);
            }

            var ifxFound = true;
            var tfxFound = true;
            // A blank fragment means the ifx section is absent or unreadable, and a replacement is
            // taken from the reset XML.
            var ifxFrag = GetFragment("<ifx", "</ifx>");
            if (string.IsNullOrWhiteSpace(ifxFrag))
            {
                ifxFound = false;

                try
                {
                    var getResetXmlTask = CommonObjectService.MemoryResetXml();
                    var resetXml = getResetXmlTask.GetAwaiter().GetResult();
                    ifxFrag = XmlHelper.GetFragment(resetXml, "<ifx", "</ifx>");
                    // The reset XML's ifx carries id 0, so it is renamed to this memory's id
                    // before insertion, e.g. id 12 gives <ifx id="12">.
                    ifxFrag = ifxFrag.Replace("<ifx id=\"0\">", $"<ifx id=\"{_memoryId}\">");
                }
                catch (Exception ex)
                {
                    LogNotificationMessage(NotifyMessageLevel.Error, "Failed to get reset XML for iFrag", ex);
                }

                // LastException records the missing fragment even when the reset XML supplied a
                // replacement, so callers can see a repair happened.
                LastException = new Exception("ifx fragment was corrupt or missing");
            }

            var tfxFrag = GetFragment("<tfx", "</tfx>");
            if (string.IsNullOrWhiteSpace(tfxFrag))
            {
                tfxFound = false;

                try
                {
                    var getResetXmlTask = CommonObjectService.MemoryResetXml();
                    var resetXml = getResetXmlTask.GetAwaiter().GetResult();
                    tfxFrag = XmlHelper.GetFragment(resetXml, "<tfx", "</tfx>");
                    // Same renumbering as for ifx: the reset tfx with id 0 takes this memory's id.
                    tfxFrag = tfxFrag.Replace("<tfx id=\"0\">", $"<tfx id=\"{_memoryId}\">");
                }
                catch (Exception ex)
                {
                    LogNotificationMessage(NotifyMessageLevel.Error, "Failed to get reset XML for tFrag", ex);
                }

                LastException = new Exception("tfx fragment was corrupt or missing");
            }

            // When both sections were found, the file is left untouched and nothing is written.
            if (ifxFound & tfxFound) return;

            if (!ifxFound)
            {
                // The ifx is inserted after the closing mem tag. "</mem>" is 6 characters, so +7
                // also keeps the one character after it. For example, a tag at index 100 gives
                // startIndex 107.
                var startIndex = Xml.IndexOf("</mem>", StringComparison.Ordinal) + 7;
                var stopIndex = Xml.IndexOf("<tfx", StringComparison.Ordinal) - 1;

                // If there is no tfx tag to stop before, the new ifx goes just before the closing
                // database tag instead.
                if (stopIndex < 0) stopIndex = Xml.IndexOf("</database>", StringComparison.Ordinal) - 1;
                var startFragment = Xml[..startIndex];
                // The tail begins one character before the tfx (or database) tag, so that
                // character is kept after the inserted fragment.
                var endFragment = Xml.Substring(stopIndex, Xml.Length - stopIndex);
                Xml = startFragment + ifxFrag + endFragment;
            }

            // This runs after the ifx step, so a file missing both sections gets its ifx first,
            // and the tfx is then placed after that new ifx.
            if (!tfxFound)
            {
                var startIndex = Xml.IndexOf("</ifx>", StringComparison.Ordinal) + 7;
                var stopIndex = Xml.IndexOf("</database>", StringComparison.Ordinal) - 1;
                var startFragment = Xml[..startIndex];
                var endFragment = Xml.Substring(stopIndex, Xml.Length - stopIndex);
                Xml = startFragment + tfxFrag + endFragment;
            }

            try
            {
                // The repaired XML goes to both A and B files so the two copies match. A write
                // failure is logged and kept in LastException rather than thrown.
                File.WriteAllText(FileNameA, Xml);
                File.WriteAllText(FileNameB, Xml);
            }
            catch (Exception ex)
            {
                LogNotificationMessage(NotifyMessageLevel.Error, "Failed to write integrity check XML to files: " + FileNameA + ", " + FileNameB, ex);
                LastException = ex;
            }
        }

        private void IntegrityCheck_CountValues()
        {
            try
            {
                // Both copies must exist to compare. If either is missing, the state of each is
                // logged and nothing is changed.
                if (!File.Exists(FileNameA) || !File.Exists(FileNameB))
                {
                    LogNotificationMessage(NotifyMessageLevel.Error, $"Count values check failed - missing files: A={File.Exists(FileNameA)}, B={File.Exists(FileNameB)}");
                    return;
                }

                var xmlA = File.ReadAllText(FileNameA);
                var xmlB = File.ReadAllText(FileNameB);

                var countValueA = XmlHelper.GetFragment(xmlA, "<count>", "</count>");
                var countValueB = XmlHelper.GetFragment(xmlB, "<count>", "</count>");

                // Only when the A and B count fragments are identical is the count advanced. If
                // they differ, both files are left as they are.
                if (countValueA == countValueB)
                {
                    // Clearing the cached _xml and pointing _fileName at file B makes later reads
                    // load the updated B file.
                    _xml = null;
                    _fileName = FileNameB;

                    var countHex = countValueB.Replace("<count>", "").Replace("</count>", "");

                    if (int.TryParse(countHex, NumberStyles.HexNumber, null, out var newCountValue))
                    {
                        // The count is hex and is written back as at least four uppercase hex
                        // digits, e.g. 001F becomes 0020. FFFF becomes 10000, since X4 sets only a
                        // minimum width.
                        var updatedCountValue = $"<count>{(newCountValue + 1):X4}</count>";
                        // Replace swaps every occurrence of the exact old count fragment in file B
                        // for the new one.
                        xmlB = xmlB.Replace(countValueB, updatedCountValue);
                        File.WriteAllText(FileNameB, xmlB);
                    }
                    else
                    {
                        LogNotificationMessage(NotifyMessageLevel.Error, "Failed to parse count hex value: " + countHex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogNotificationMessage(NotifyMessageLevel.Error, "Count values integrity check failed", ex);
                LastException = ex;
            }
        }

        private async Task LoadFxValuesAsync(RcValue sender)
        {
            try
            {
                // The current value indexes the tag list, and its tag is joined to the parent node
                // name to name the fx node the new values are built from.
                var tagValue = sender.ValueDef.Tags[sender.Value];
                var fxNode = sender.ParentNodeName + "_" + tagValue;
                // The first four values of the group are kept. Only the values after them belong
                // to the previous fx type and are removed.
                var fxValues = sender.ValueGroup.Values.Skip(4).ToList();

                // Removal runs on the UI thread because the group and section collections are
                // bound to the view.
                await MainViewModel.RunOnUiAsync(() =>
                {
                    foreach (var v in fxValues)
                    {
                        // Each removed value is unregistered from the messenger and unhooked from
                        // the dirty handler, so it no longer reacts to broadcasts or marks the
                        // file dirty.
                        if (WeakReferenceMessenger.Default.IsRegistered<ValueBroadcastMessage>(v)) WeakReferenceMessenger.Default.Unregister<ValueBroadcastMessage>(v);
                        v.PropertyChanged -= RcValue_PropertyChanged;
                        sender.ValueGroup.Values.Remove(v);
                        sender.ValueSection.RemoveValue(v);
                        // Removed values that hold unsaved edits are kept in DirtyValues, once
                        // each, so their changes are not dropped with the view.
                        if (v.IsDirty && !DirtyValues.Contains(v)) DirtyValues.Add(v);
                    }
                });

                // add the new fx values off the main thread
                await AddFxGroupAsync(sender, fxNode, false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure, including an out-of-range tag index, becomes a warning notification
                // naming the memory and is not rethrown.
                SendNotificationMessage(NotifyMessageLevel.Warning, $"{MemoryName}: Error in LoadFxValues:{ex.Message}");
            }
        }

        private void NoteUpdated(RcValue rcValue)
        {
            // The value's name selects which note property receives its note text. Names not
            // listed are ignored.
            var name = rcValue.Name;
            var note = rcValue.Note;

            switch (name)
            {
                case "EditorNote":
                    EditorNote = note;
                    break;
                case "Track1Note":
                    Track1Note = note;
                    break;
                case "Track2Note":
                    Track2Note = note;
                    break;
                case "Track3Note":
                    Track3Note = note;
                    break;
                case "Track4Note":
                    Track4Note = note;
                    break;
                case "Track5Note":
                    Track5Note = note;
                    break;
                case "Track6Note":
                    Track6Note = note;
                    break;
                case "Assign01Note":
                    Assign01Note = note;
                    break;
                case "Assign02Note":
                    Assign02Note = note;
                    break;
                case "Assign03Note":
                    Assign03Note = note;
                    break;
                case "Assign04Note":
                    Assign04Note = note;
                    break;
                case "Assign05Note":
                    Assign05Note = note;
                    break;
                case "Assign06Note":
                    Assign06Note = note;
                    break;
                case "Assign07Note":
                    Assign07Note = note;
                    break;
                case "Assign08Note":
                    Assign08Note = note;
                    break;
                case "Assign09Note":
                    Assign09Note = note;
                    break;
                case "Assign10Note":
                    Assign10Note = note;
                    break;
                case "Assign11Note":
                    Assign11Note = note;
                    break;
                case "Assign12Note":
                    Assign12Note = note;
                    break;
                case "Assign13Note":
                    Assign13Note = note;
                    break;
                case "Assign14Note":
                    Assign14Note = note;
                    break;
                case "Assign15Note":
                    Assign15Note = note;
                    break;
                case "Assign16Note":
                    Assign16Note = note;
                    break;
            }
        }

        public void NotifyStateChanged()
        {
            // Listeners of OnChange get a plain callback with no arguments, and nothing happens
            // when there are none.
            OnChange?.Invoke();
        }

        public void OnBroadcastOnChange(RcValue sender, string displayVal, string settingName)
        {
            switch (settingName)
            {
                case "Beat":
                    // Work is done only when the beat's display text differs from the stored time
                    // signature.
                    if (TimeSignature != sender.DisplayValue)
                    {
                        TimeSignature = sender.DisplayValue;

                        var tempoValue = GetRcValueByKey("mem|MASTER|A|Tempo");
                        var measureLengthValue = GetRcValueByKey("mem|MASTER|B|Measure Length");
                        // Measure length is recomputed from the current master tempo under the new
                        // time signature, and it is assigned only if it changed, which avoids a
                        // needless change notification.
                        var value = CalculateMeasureLength(tempoValue.Value);

                        if (measureLengthValue.Value != value)
                            measureLengthValue.Value = value;
                    }

                    break;
                case "StereoLink":
                    // A value of 1 means the link is on; any other value turns it off.
                    // BroadcastArgument names the target passed to UpdateStereoLink.
                    var isStereoLinkmemoryManagerEnabled = sender.Value == 1;
                    var beatName = sender.BroadcastArgument;
                    UpdateStereoLink(beatName, isStereoLinkmemoryManagerEnabled);
                    break;
                case "SystemPrefChanged":
                    UpdateSystemPreference(sender.BroadcastArgument, sender.DisplayValue);
                    break;
                case "FxType":
                    // Fx type changes during initialisation are ignored, so building the structure
                    // does not trigger fx group reloads.
                    if (_isInitializing) return;
                    var tfxValue = TFxFrag;
                    var ifxValue = IFxFrag;
                    // The reload runs as a thread-pool task that nobody awaits, so this handler
                    // returns at once. Failures inside it are only logged.
                    Task.Run(async () =>
                    {
                        try
                        {
                            await LoadFxValuesAsync(sender).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            LogNotificationMessage(NotifyMessageLevel.Error, "LoadFxValuesAsync failed in FxType broadcast", ex);
                        }
                    });
                    break;
                case "Track_Volume":
                    // The track number is the sixth character of the parent node name, e.g.
                    // "TRACK3" gives 3 and sets the play level of _wavFiles[2].
                    var wavFileNum = Convert.ToInt16(sender.ParentNodeName.Substring(5, 1));
                    // A null _wavFiles makes the comparison false, so play levels are set only for
                    // loaded wav files whose list is long enough.
                    var exists = _wavFiles?.Count >= wavFileNum;
                    if (exists) _wavFiles[wavFileNum - 1].PlayLevel = sender.Value;
                    break;
                case "Assign_Switch":
                    var element = sender.ValueSection;
                    if (element == null) return;
                    // An assign switched off (value 0) clears its section's notification text and
                    // tooltip.
                    if (sender.Value == 0)
                    {
                        element.HasNotificationText = false;
                        element.NotificationText = null;
                        element.NotificationTooltipText = null;

                        return;
                    }

                    // Any non-zero switch value marks the section with an "(active)" notification.
                    element.HasNotificationText = true;
                    element.NotificationText = "(active)";
                    element.NotificationTooltipText = "This assign is active";

                    break;
            }
        }

        public event Action OnChange;

        public void OnPropertyChanged([CallerMemberName] string name = "")
        {
            // Raised with the caller's member name by default, so a property setter can call it
            // with no argument.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void OnValueBroadcastMessageReceived(object recipient, ValueBroadcastMessage message)
        {
            var sender = message.Value.Sender;
            var type = message.Value.BroadcastKey;
            var memoryName = message.Value.MemoryName;

            // The handler serves two kinds of recipient: the file itself and individual RcValue
            // objects.
            if (recipient is RcFile)
            {
                // A file reacts only to its own registration and its own memory, only after its
                // values are built, and only for the six broadcast keys listed.
                if (recipient == this && memoryName == MemoryName && AllValues.Any())
                    if (type == "StereoLink" |
                        type == "SystemPrefChanged" |
                        type == "FxType" |
                        type == "Track_Volume" |
                        type == "Assign_Switch" |
                        type == "Beat")
                        OnBroadcastOnChange(sender, sender.DisplayValue, type);
            }
            else
            {
                // A value recipient updates its value definition only when memory name, broadcast
                // key and parent node all match the sender.
                if (recipient is RcValue rcRecipient)
                    if (sender.MemoryName == rcRecipient.MemoryName && sender.BroadcastKey == rcRecipient.BroadcastKey && sender.ParentNodeName == rcRecipient.ParentNodeName)
                        DynamicValueDefLookUp(sender, rcRecipient, sender.DisplayValue);
            }
        }

        private async Task PlayAllWavs()
        {
            // Each call toggles between playing and stopped, and the button label follows the new
            // state.
            _playAllState = !_playAllState;

            PlayAllWavsLabelText = _playAllState ? LocalizationResourceManager.Instance.GetString("AUDIOMANAGER_BUTTON_STOP_ALL_TEXT") : LocalizationResourceManager.Instance.GetString("AUDIOMANAGER_BUTTON_PLAY_ALL_TEXT");

            // Playback is always stopped first, so a stop call ends here, and a start call begins
            // from silence.
            StopAllWavs();

            if (!_playAllState) return;

            var existingWavFiles = new List<WavFile>();
            if (Track01WavFile.Exists) existingWavFiles.Add(Track01WavFile);
            if (Track02WavFile.Exists) existingWavFiles.Add(Track02WavFile);
            if (Track03WavFile.Exists) existingWavFiles.Add(Track03WavFile);
            if (Track04WavFile.Exists) existingWavFiles.Add(Track04WavFile);
            if (Track05WavFile.Exists) existingWavFiles.Add(Track05WavFile);
            // The sixth track is played only when the memory has six tracks.
            if (TrackCount == 6 && Track06WavFile.Exists) existingWavFiles.Add(Track06WavFile);

            if (existingWavFiles.Count == 0) return;

            try
            {
                // Prepare all files before starting
                var prepareTasks = existingWavFiles.Select(wf => wf.PrepareForSyncPlayback()).ToArray();
                await Task.WhenAll(prepareTasks);

                // Start playback of all prepared files
                foreach (var wavFile in existingWavFiles)
                {
                    wavFile.StartSyncPlayback();
                }
            }
            catch (Exception)
            {
                // fall back to playing each track on its own task
                var track1Task = Task.Run(() => Track01WavFile.PlayAudio());
                var track2Task = Task.Run(() => Track02WavFile.PlayAudio());
                var track3Task = Task.Run(() => Track03WavFile.PlayAudio());
                var track4Task = Task.Run(() => Track04WavFile.PlayAudio());
                var track5Task = Task.Run(() => Track05WavFile.PlayAudio());

                if (TrackCount == 6)
                {
                    var track6Task = Task.Run(() => Track06WavFile.PlayAudio());
                    Task[] fallbackArray6 = { track1Task, track2Task, track3Task, track4Task, track5Task, track6Task };
                    await Task.WhenAll(fallbackArray6);
                }
                else
                {
                    Task[] fallbackArray5 = { track1Task, track2Task, track3Task, track4Task, track5Task };
                    await Task.WhenAll(fallbackArray5);
                }
            }
        }

        public Dictionary<string, string> PopulateMemoryDetails()
        {
            // In basket-only mode the rhythm, fx and assign source and target entries are left
            // out, and notes appear only when the memory manager settings ask for them.
            var documentBasedBasketOnly = CommonObjectService.ViewModel.DocumentBasketOnly;
            var rhythmGenre = GetDisplayValue(MainElement, "RHYTHM", "A", "RhythmGenre");
            var notesGroupName = LocalizationResourceManager.Instance.GetString("MEMORYEDITOR_SONG_NOTES_GROUPNAME");
            // ReSharper disable once UnusedVariable
            var noteDisplayName = LocalizationResourceManager.Instance.GetString("MEMORYEDITOR_SONG_NOTES_NOTE_DISPLAYNAME");
            var trackNoteTemplateName = LocalizationResourceManager.Instance.GetString("MEMORYEDITOR_SONG_NOTES_TRACKNOTE_DISPLAYNAME");
            var assignNoteTemplateName = LocalizationResourceManager.Instance.GetString("MEMORYEDITOR_SONG_NOTES_ASSIGNNOTE_DISPLAYNAME");

            // Keys are localised labels or fixed text. Dictionary.Add throws on a repeated key, so
            // every key added below must be distinct.
            _memoryDetails = new Dictionary<string, string>
            {
                { LocalizationResourceManager.Instance.GetString("GENERAL_TERM_MEMORY_ID"), MemoryNumber },
                { LocalizationResourceManager.Instance.GetString("GENERAL_TERM_MEMORY_NAME"), Name }
            };

            if (!documentBasedBasketOnly)
            {
                // The master tempo is stored in tenths, e.g. 1205 becomes "120.5", and invariant
                // culture keeps the decimal point a period.
                _memoryDetails.Add(LocalizationResourceManager.Instance.GetString("GENERAL_TERM_BPM"), (GetMasterTempo() / 10d).ToString(CultureInfo.InvariantCulture));
                _memoryDetails.Add(LocalizationResourceManager.Instance.GetString("GENERAL_TERM_BEAT"), GetDisplayValue(MainElement, "RHYTHM", "F", "RhythmBeat"));
                _memoryDetails.Add(LocalizationResourceManager.Instance.GetString("GENERAL_TERM_GENRE"), rhythmGenre);
                // The pattern value's definition depends on the genre, with spaces replaced by
                // underscores, e.g. genre "Hip Hop" selects "RhythmPattern_Hip_Hop".
                _memoryDetails.Add(LocalizationResourceManager.Instance.GetString("GENERAL_TERM_PATTERN"), GetDisplayValue(MainElement, "RHYTHM", "B", "RhythmPattern_" + rhythmGenre.Replace(' ', '_')));
                _memoryDetails.Add(LocalizationResourceManager.Instance.GetString("GENERAL_TERM_VARIATION"), GetDisplayValue(MainElement, "RHYTHM", "C", "RhythmVariation"));
                _memoryDetails.Add(LocalizationResourceManager.Instance.GetString("GENERAL_TERM_KIT"), GetDisplayValue(MainElement, "RHYTHM", "E", "RhythmKit"));
            }

            try
            {
                if (CommonObjectService.ViewModel.MemoryManagerSettings != null && CommonObjectService.ViewModel.MemoryManagerSettings.BasketValues.Any())
                {
                    XElement element = null;
                    foreach (var rcBasketValue in CommonObjectService.ViewModel.MemoryManagerSettings.BasketValues)
                    {
                        // The basket value's root node name picks the element to read. If no name
                        // matches, element keeps whatever it held from the previous item, starting
                        // as null.
                        if (rcBasketValue.RootNodeName == "mem")
                            element = MainElement;
                        else if (rcBasketValue.RootNodeName == IFxNodeName)
                            element = IFxElement;
                        else if (rcBasketValue.RootNodeName == TFxNodeName) element = TFxElement;
                        try
                        {
                            var display = GetDisplayValue(element, rcBasketValue.ParentNodeName, rcBasketValue.Name, rcBasketValue.ValueDefName);
                            // For the rhythm pattern (RHYTHM/B), the stored definition name is
                            // replaced with the genre-specific one, as above.
                            if (rcBasketValue.ParentNodeName == "RHYTHM" && rcBasketValue.Name == "B") display = GetDisplayValue(element, rcBasketValue.ParentNodeName, rcBasketValue.Name, "RhythmPattern_" + rhythmGenre.Replace(' ', '_'));
                            _memoryDetails.Add(rcBasketValue.Key, display);
                        }
                        catch (Exception ex)
                        {
                            // A failing lookup stores the exception message as the display text.
                            // If the key itself was a duplicate, this Add throws too, and the
                            // outer catch ends the basket loop.
                            _memoryDetails.Add(rcBasketValue.Key, ex.Message);
                            LastException = ex;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
            }

            if (!documentBasedBasketOnly)
            {
                // The selected bank's display text is joined with A to D to name the four fx
                // parent nodes whose types are listed.
                var selectedBank = GetDisplayValue(IFxElement, "SETUP", "A", "FxBank");
                _memoryDetails.Add("Input Fx Selected Bank", selectedBank);
                _memoryDetails.Add("iFx Type (A)", GetDisplayValue(IFxElement, selectedBank + "A", "C", "iFxType"));
                _memoryDetails.Add("iFx Type (B)", GetDisplayValue(IFxElement, selectedBank + "B", "C", "iFxType"));
                _memoryDetails.Add("iFx Type (C)", GetDisplayValue(IFxElement, selectedBank + "C", "C", "iFxType"));
                _memoryDetails.Add("iFx Type (D)", GetDisplayValue(IFxElement, selectedBank + "D", "C", "iFxType"));


                selectedBank = GetDisplayValue(TFxElement, "SETUP", "A", "FxBank");
                _memoryDetails.Add("Track Fx Selected Bank", selectedBank);
                _memoryDetails.Add("tFx Type (A)", GetDisplayValue(TFxElement, selectedBank + "A", "C", "tFxType"));
                _memoryDetails.Add("tFx Type (B)", GetDisplayValue(TFxElement, selectedBank + "B", "C", "tFxType"));
                _memoryDetails.Add("tFx Type (C)", GetDisplayValue(TFxElement, selectedBank + "C", "C", "tFxType"));
                _memoryDetails.Add("tFx Type (D)", GetDisplayValue(TFxElement, selectedBank + "D", "C", "tFxType"));
            }

            if (!documentBasedBasketOnly || (CommonObjectService.ViewModel.MemoryManagerSettings != null && CommonObjectService.ViewModel.MemoryManagerSettings.IncludeSongNotes))
            {
                _memoryDetails.Add(notesGroupName, EditorNote);
            }

            // Assigns run from 1 to 16, and each adds its source, target and note entries in turn.
            for (var i = 1; i < 17; i++)
            {
                if (!documentBasedBasketOnly)
                {
                    _memoryDetails.Add($"Assign{i} Source", GetDisplayValue(MainElement, $"ASSIGN{i}", "B", "AssignActionSource"));
                    _memoryDetails.Add($"Assign{i} Target", GetDisplayValue(MainElement, $"ASSIGN{i}", "G", "AssignTargetSource"));
                }

                // The note label is a format template filled with the assign number.
                if (!documentBasedBasketOnly || (CommonObjectService.ViewModel.MemoryManagerSettings != null && CommonObjectService.ViewModel.MemoryManagerSettings.IncludeAssignNotes)) _memoryDetails.Add(string.Format(assignNoteTemplateName, i), GetAssignNote(i));
            }

            if (!documentBasedBasketOnly || (CommonObjectService.ViewModel.MemoryManagerSettings != null && CommonObjectService.ViewModel.MemoryManagerSettings.IncludeTrackNotes))
            {
                _memoryDetails.Add(string.Format(trackNoteTemplateName, 1), Track1Note);
                _memoryDetails.Add(string.Format(trackNoteTemplateName, 2), Track2Note);
                _memoryDetails.Add(string.Format(trackNoteTemplateName, 3), Track3Note);
                _memoryDetails.Add(string.Format(trackNoteTemplateName, 4), Track4Note);
                _memoryDetails.Add(string.Format(trackNoteTemplateName, 5), Track5Note);
                // The sixth track note is listed only for six-track memories.
                if (TrackCount == 6) _memoryDetails.Add(string.Format(trackNoteTemplateName, 6), Track6Note);
            }

            return _memoryDetails;
        }

        /// <summary>
        /// Retrieves an <see cref="RcValue"/> from the <see cref="AllValues"/> collection that matches the specified key.
        /// </summary>
        /// <param name="key">The key of the <see cref="RcValue"/> to search for.</param>
        /// <returns>
        /// An <see cref="RcValue"/> whose <see cref="RcValue.Key"/> matches the specified key, or <see langword="null"/> if no match is found.
        /// </returns>
        /// <remarks>
        /// This method performs a case-sensitive comparison between the provided key and the <see cref="RcValue.Key"/> property of each item in the collection.
        /// </remarks>
        public RcValue GetRcValueByKey(string key)
        {
            // This is a linear scan over every value. If keys repeat, the first one in collection
            // order is returned.
            return AllValues.Where(v => v.Key.Equals(key)).FirstOrDefault();
        }

        private void RcValue_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The handler only ever sets the file dirty when a value becomes dirty. A value
            // turning clean never clears the file's flag.
            if (e.PropertyName == "IsDirty" && (sender as RcValue).IsDirty) IsDirty = true;
        }

        private void RebuildXml()
        {
            // Both anchors are checked before any text is cut, so a missing root or closing
            // database tag throws instead of producing partial XML.
            var rootIdx = Xml.IndexOf("<" + _rootNodeName, StringComparison.Ordinal);
            var dbEndIdx = Xml.IndexOf("</database>", StringComparison.Ordinal);
            if (rootIdx < 0 || dbEndIdx < 0)
            {
                // Don't create a broken Xml! Abort the rebuild instead.
                throw new InvalidOperationException("RebuildXml: could not locate <" + _rootNodeName + "> or </database> in Xml — aborting rebuild.");
            }

            // Reconstruct the XML by inserting the modified fragment back at its original position
            var startFragment = Xml[..Xml.IndexOf("<" + _rootNodeName, StringComparison.Ordinal)];
            var endFragment = Xml.Substring(Xml.IndexOf("</database>", StringComparison.Ordinal), Xml.Length - Xml.IndexOf("</database>", StringComparison.Ordinal));

            // Each element is serialised and followed by a newline. A null element adds only the
            // newline.
            var newXml = startFragment + MainElement?.ToString() + Environment.NewLine;

            // Only memory files add their ifx and tfx elements after the main element.
            if (IsMemoryFile)
            {
                newXml += IFxElement?.ToString() + Environment.NewLine;
                newXml += TFxElement?.ToString() + Environment.NewLine;
            }

            newXml += endFragment;
            Xml = newXml;
        }

        public void ReLoad()
        {
            try
            {
                // The first call only sets up identity and messaging. Later calls drop all parsed
                // state and rebuild it from the file.
                if (_isFirstReload)
                {
                    if (IsMemoryFile)
                    {
                        if (_memoryId == -1)
                        {
                            var eventValue = MainElement.Attribute("id")?.Value;
                            if (eventValue != null) MemoryId = int.Parse(eventValue);
                        }

                        GetName();
                    }

                    // Any existing registration is removed first, because WeakReferenceMessenger
                    // throws when the same recipient registers twice for a message type.
                    if (WeakReferenceMessenger.Default.IsRegistered<ValueBroadcastMessage>(this)) WeakReferenceMessenger.Default.Unregister<ValueBroadcastMessage>(this);

                    WeakReferenceMessenger.Default.Register<ValueBroadcastMessage>(this, OnValueBroadcastMessageReceived);

                    _isFirstReload = false;

                    // On the first reload only system files build their structure here.
                    if (_isSystemFile)
                        BuildStructure();
                }
                else
                {
                    if (IsMemoryFile)
                    {
                        // NewName is reset to the current name, so a pending rename does not
                        // survive the reload.
                        NewName = Name;
                    }

                    // The selected group and section are remembered by name, since rebuilding
                    // creates new objects and the old references would no longer be in the
                    // collections.
                    var currentSelectedSectionGroupName = string.Empty;
                    var currentSelectedSectionName = string.Empty;

                    if (SelectedSectionGroup != null)
                    {
                        currentSelectedSectionGroupName = SelectedSectionGroup.Name;
                        currentSelectedSectionName = SelectedSectionGroup?.SelectedSection.Name;
                    }

                    // start the reload process
                    _isActualReload = true;

                    // Clearing the cached XML, fragments and elements forces them to be read again
                    // from the file the next time they are accessed.
                    _xml = null;
                    _mainFrag = null;
                    _ifxFrag = null;
                    _tfxFrag = null;
                    _databaseFrag = null;
                    _mainElement = null;
                    _iFxElement = null;
                    _tFxElement = null;

                    var tfxValue = TFxFrag;
                    var ifxValue = IFxFrag;

                    // Old values are unhooked before the collections are cleared, so discarded
                    // values no longer raise events into this file.
                    UnhookValues();
                    DirtyValues.Clear();
                    AllValues.Clear();

                    BuildStructure();

                    if (!string.IsNullOrWhiteSpace(currentSelectedSectionGroupName))
                    {
                        // The earlier selection is restored only if a group and section with the
                        // same names exist after the rebuild. Otherwise the selection set by
                        // BuildStructure is kept.
                        var group = SectionGroups.FirstOrDefault(sg => sg.Name == currentSelectedSectionGroupName);
                        if (group != null)
                        {
                            SelectedSectionGroup = group;
                            if (!string.IsNullOrWhiteSpace(currentSelectedSectionName))
                            {
                                var section = group.Sections.FirstOrDefault(s => s.Name == currentSelectedSectionName);
                                if (section != null)
                                {
                                    group.SelectedSection = section;
                                }
                            }
                        }
                    }

                    _isActualReload = false;
                }
            }
            finally
            {
            }
        }
    }
}
