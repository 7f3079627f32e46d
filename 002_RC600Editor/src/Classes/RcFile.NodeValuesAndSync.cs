/*
 * Refreshes an RC file's editable values and re-imports its data from a connected looper drive.
 * GetNodeValuesAsync pairs each stored value of one node under the IFx or TFx root with its entry
 * in the node-definition XML. It builds an RcValue for each pair, reusing any already-edited one,
 * and hands the list to UpdateNodeValues on the UI thread. SyncPullFromLooperAsync copies the
 * looper's DATA files and per-track WAV folders over the local copies, rebuilds the structure from
 * the new files and then restores the previous memory, group and section selection by position.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using CommunityToolkit.Mvvm.Messaging;
using RC600_Editor.Services;
using RC600_Editor.ViewModels;
using Path = System.IO.Path;

namespace RC600_Editor.Classes;

public partial class RcFile : INotifyPropertyChanged, IRcFile
{
    private async Task GetNodeValuesAsync(RcValue sender, string nodeName, bool broadcastChange)
    {
        var rootName = sender.RootNodeName;

        // Stored values come from IFxElement only when the sender's root is the IFx node name; any
        // other root reads from TFxElement.
        var tmpFxElement = rootName == IFxNodeName
            ? IFxElement.Elements(nodeName).FirstOrDefault()
            : TFxElement.Elements(nodeName).FirstOrDefault();

        // Because of ConfigureAwait(false) the rest of the method may run off the UI thread, which
        // is why the final update is posted through RunOnUiAsync.
        var xmlDoc = await GetNodeDefinitionsAsync(IsSystemFile).ConfigureAwait(false);
        var root = xmlDoc.Element(rootName);
        var link = root?.Elements(nodeName).FirstOrDefault();
        // If either the stored node or its definition is missing, the method returns without
        // calling UpdateNodeValues.
        if (tmpFxElement == null || link == null) return;

        var valuesList = new List<RcValue>();

        foreach (var element in tmpFxElement.Elements())
        {
            var xmlName = element.Name.LocalName;
            // int.Parse throws on non-integer text, and nothing here catches it, so one malformed
            // stored value ends the whole call.
            var intVal = int.Parse(element.Value);

            var xelVal = link.Elements(xmlName).FirstOrDefault();
            // A stored element is skipped when it has no definition, when its definition has no
            // child elements, or when its ValueDef is not a key of RcValueDefs. The list therefore
            // holds only values that can be described.
            if (xelVal == null)
            {
                continue;
            }

            if (!xelVal.HasElements)
            {
                continue;
            }

            var valueDefString = xelVal.Element("ValueDef")?.Value;
            if (valueDefString == null || !RcValueDefs.TryGetValue(valueDefString, out var vDef))
            {
                continue;
            }

            // A missing valueOrder attribute gives an Order of 999; a non-numeric one makes
            // Convert.ToInt32 throw.
            int? valueOrder = null;
            if (xelVal.Attribute("valueOrder") != null)
                valueOrder = Convert.ToInt32(xelVal.Attribute("valueOrder")?.Value);

            var valueType = "standard";
            if (xelVal.Attribute("valueType") != null) 
                valueType = xelVal.Attribute("valueType")?.Value;

            var displayName = xelVal.Element("DisplayName")?.Value;
            // An RcValue already in DirtyValues with the same memory, root, node and name is
            // reused, so unsaved edits survive a reload. Only when none matches is a new one built
            // from the stored integer and the factory default.
            var rc = DirtyValues.Find(x =>
                x.MemoryName == MemoryName &&
                x.RootNodeName == rootName &&
                x.ParentNodeName == nodeName &&
                x.Name == xmlName) ?? new RcValue(MemoryName, displayName, xmlName,
                nodeName, rootName, intVal, vDef, valueType,
                GetFactoryDefault(rootName, nodeName, xmlName)
            );

            rc.PropertyChanged += RcValue_PropertyChanged;
            rc.Order = valueOrder ?? 999;

            if (xelVal.Attribute("isVisible") != null)
                rc.IsVisible = Convert.ToBoolean(xelVal.Attribute("isVisible")?.Value);

            if (xelVal.Attribute("isReadOnly") != null)
                rc.IsReadOnly = Convert.ToBoolean(xelVal.Attribute("isReadOnly")?.Value);

            if (xelVal.Attribute("lookUpPrefix") != null)
                rc.ValueDefLookupPrefix = xelVal.Attribute("lookUpPrefix")?.Value;

            if (xelVal.Attribute("tag") != null)
                rc.Tag = xelVal.Attribute("tag")?.Value;

            if (xelVal.Attribute("comment") != null)
                rc.Comment = xelVal.Attribute("comment")?.Value;

            if (xelVal.Attribute("broadcastKey") != null)
                rc.BroadcastKey = xelVal.Attribute("broadcastKey")?.Value;

            if (xelVal.Attribute("broadcastArgument") != null)
                rc.BroadcastArgument = xelVal.Attribute("broadcastArgument")?.Value;

            if (xelVal.Attribute("broadcastOnChange") != null)
                rc.BroadcastOnChange = Convert.ToBoolean(xelVal.Attribute("broadcastOnChange")?.Value);

            // WeakReferenceMessenger throws if the same recipient registers twice for one message
            // type, so a reused dirty value is unregistered before it registers again.
            if (valueType == "dynamic")
            {
                // Unregister any existing registration for this recipient
                if (WeakReferenceMessenger.Default.IsRegistered<ValueBroadcastMessage>(rc))
                    WeakReferenceMessenger.Default.Unregister<ValueBroadcastMessage>(rc);

                // Register fresh
                WeakReferenceMessenger.Default.Register<ValueBroadcastMessage>(rc, OnValueBroadcastMessageReceived);
            }

            valuesList.Add(rc);
        }

        // UpdateNodeValues runs on the UI thread with the finished list.
        await MainViewModel.RunOnUiAsync(() =>
        {
            UpdateNodeValues(sender, valuesList, broadcastChange);
        });
    }

    public async Task SyncPullFromLooperAsync()
    {
        // When no looper drive is available or its folder is absent, the method returns without
        // doing anything.
        if (!CommonObjectService.ViewModel.SyncToLooperDriveAvailable ||
            !Directory.Exists(CommonObjectService.ViewModel.LooperDriveFolderLocation))
            return;

        // For memory files, playback is stopped and the existing WAV files are disconnected before
        // the local WAVs are deleted and replaced.
        if (!_isSystemFile)
        {
            foreach (var wavFile in WavFiles)
            {
                if (wavFile.Exists)
                {
                    wavFile.StopAudio();
                    wavFile.Disconnect();
                }
            }
        }

        // The selection is captured before the rebuild so that it can be restored by index
        // afterwards; -1 means nothing was selected.
        var reselectMemory = IsMemoryFile && ConnectedDrive.SelectedMemoryLocation == this;
        var groupIndex = -1;
        var sectionIndex = -1;
        if (_selectedSectionGroup != null)
        {
            groupIndex = SectionGroups.IndexOf(_selectedSectionGroup);
            if (_selectedSectionGroup.SelectedSection != null)
                sectionIndex = _selectedSectionGroup.Sections.IndexOf(_selectedSectionGroup.SelectedSection);
        }

        // Each file is overwritten by the file of the same name in the looper's DATA folder.
        // File.Copy throws if that source is missing, and this happens outside the try block.
        if (!string.IsNullOrWhiteSpace(FileNameA) && !string.IsNullOrWhiteSpace(FileNameB))
        {
            var looperFileA = Path.Combine(CommonObjectService.ViewModel.LooperDriveFolderLocation, "DATA", Path.GetFileName(FileNameA));
            var looperFileB = Path.Combine(CommonObjectService.ViewModel.LooperDriveFolderLocation, "DATA", Path.GetFileName(FileNameB));
            File.Copy(looperFileA, FileNameA, true);
            File.Copy(looperFileB, FileNameB, true);
        }

        // For example, MemoryId 4 gives the prefix "MEMORY005", while a system file uses "SYSTEM".
        var filePrefix = $"MEMORY{MemoryId + 1:000}";
        if (IsSystemFile) filePrefix = "SYSTEM";

        if (!string.IsNullOrWhiteSpace(FileName))
        {
            var versionInfo = new RcFileVersionInfo();
            var directory = Path.GetDirectoryName(FileName) ?? string.Empty;
            // When a pattern is passed, GetFileVersionInfo uses it for its system search, so
            // SystemFileName becomes the highest-count file with this prefix, whether memory or
            // system. It also skips the memory scan and the editor-file check.
            versionInfo.GetFileVersionInfo(Path.Combine(directory), $"{filePrefix}*.*");
            if (versionInfo.SystemFileName != null) FileName = versionInfo.SystemFileName;
        }

        if (!IsSystemFile)
        {
            DisconnectWavFiles();
            var looperWaveDir = Path.Combine(CommonObjectService.ViewModel.LooperDriveFolderLocation, "WAVE");
            for (var trackNo = 1; trackNo <= TrackCount; trackNo++)
            {
                // MemoryId 4 and track 2 give the folder "005_2", used both on the looper and
                // locally.
                var trackFolder = $"{(MemoryId + 1).ToString().PadLeft(3, '0')}_{trackNo}";
                var looperTrackDir = Path.Combine(looperWaveDir, trackFolder);
                var localTrackDir = Path.Combine(WavDir, trackFolder);

                // Local *.WAV files are always removed first, so a track that has no folder on the
                // looper ends up with no WAVs locally. Because of this, the copy below needs no
                // overwrite flag.
                if (Directory.Exists(localTrackDir))
                {
                    foreach (var oldFile in Directory.EnumerateFiles(localTrackDir, "*.WAV"))
                        File.Delete(oldFile);
                }
                else
                {
                    Directory.CreateDirectory(localTrackDir);
                }

                if (Directory.Exists(looperTrackDir))
                {
                    // Hidden WAV files on the looper are not copied.
                    foreach (var sourceFile in Directory.EnumerateFiles(looperTrackDir, "*.WAV")
                                 .Where(filePath => (File.GetAttributes(filePath) & FileAttributes.Hidden) == 0))
                    {
                        var targetFile = Path.Combine(localTrackDir, Path.GetFileName(sourceFile));
                        File.Copy(sourceFile, targetFile);
                    }
                }
            }
        }

        // State is cleared, then the name and the structure are read again from the freshly copied
        // file.
        SetThingsNull();
        if (IsMemoryFile)
            GetName();
        else
            MemoryName = Path.GetFileNameWithoutExtension(FileName);

        BuildStructure();

        try
        {
            if (reselectMemory)
            {
                // After a 1.5-second pause, the selection is set to Guid.Empty and then back to
                // Id, so this memory is selected anew. The token source is never cancelled.
                var cts = new CancellationTokenSource();
                await Task.Delay(TimeSpan.FromSeconds(1.5), cts.Token);
                ConnectedDrive.SetSelectedMemoryLocation(Guid.Empty);
                ConnectedDrive.SetSelectedMemoryLocation(Id);
            }

            // The group and section are restored by their old indices, otherwise the first group
            // and first section are selected. An index that no longer exists after the rebuild
            // throws, and the catch below logs it.
            if (groupIndex > -1)
            {
                if (sectionIndex > -1)
                    SectionGroups[groupIndex].SelectedSection = SectionGroups[groupIndex].Sections[sectionIndex];
                SelectedSectionGroup = SectionGroups[groupIndex];
            }
            else
            {
                SectionGroups[0].SelectedSection = SectionGroups[0].Sections[0];
                SelectedSectionGroup = SectionGroups[0];
            }

            SendNotificationMessage(NotifyMessageLevel.Information, $"sync pull of {MemoryName} from looper complete!", null, 0);
            LogNotificationMessage(NotifyMessageLevel.Information, $"sync pull of {MemoryName} from looper complete!", null);
        }
        catch (Exception ex)
        {
            // Failures in this block are only logged; no notification message is sent.
            LogNotificationMessage(NotifyMessageLevel.Error, $"Error during sync pull from looper: {ex.Message}", null);
        }
    }
}
