/*
 * Keeps an RC file's editor model in step with its settings and its XML. When a stereo-link flag
 * changes, the paired right-channel parameters and sections are hidden and the left ones renamed;
 * the lookups are cached so that hidden items can be found again. The XML side reads the hardware
 * name, memory name and master tempo or measures, and checks that the main and effect fragments
 * parse. A dialog asks the user for a WAV file's BPM. Values are resolved from AllValues first,
 * then from the memory's bank section, and last built fresh from the node definitions.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using MetroLog.Maui;
using RC600_Editor.Dialogs;
using RC600_Editor.EventClasses;
using RC600_Editor.Services;
using static RC600_Editor.EventClasses.LogEventArgs;

namespace RC600_Editor.Classes;

public partial class RcFile : INotifyPropertyChanged, IRcFile
{
    /// <summary>
    /// Fills slots 0 to 49 of the value definition's ValuePairs. Each slot takes the view model's
    /// user pattern name when the list has one at that index, and otherwise a padded default: index
    /// 0 becomes "USER 01" and index 49 becomes "USER 50".
    /// </summary>
    public void UpdateRhythmPattern_USER(RcValueDef vDef)
    {
        var lst = CommonObjectService.ViewModel.UserRhythmPatterns;

        for (var i = 0; i < 50; i++)
        {
            vDef.ValuePairs[i] = (lst != null && i < lst.Count) ? lst[i] : $"USER {(i + 1):D2}";
        }
    }

    public async Task RefreshUserRhythmPatterns()
    {
        // Returns early while the object model is not ready, so the definitions are never
        // rewritten halfway through initialization.
        if (!IsInitialized || IsInitializing)
            return;

        if (RcValueDefs.TryGetValue("RhythmPattern_USER", out var vDef))
        {
            UpdateRhythmPattern_USER(vDef);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
            });
        }
    }


    /// <summary>
    /// Each stereo-link flag drives a left/right pair. When linked, the left item gets the combined
    /// label and the right item is hidden. When unlinked, the left item gets a "Left" or "1" label
    /// and the right item is shown. Any failure is logged rather than thrown.
    /// </summary>
    private void EvaluateStereoLink()
    {
        try
        {
            EnsureInitialized();

            // Don't process if the object model is still initializing.
            if (SectionGroups == null || SectionGroups.Count == 0)
                return;

            List<RcValue>? tempValues;
            RcValueSectionGroup sg;

            // Handle track specific Q LOC parameter visibility.
            if (!IsSystemFile)
            {
                for (var trackNum = 1; trackNum <= TrackCount; trackNum++)
                {
                    var trackName = $"TRACK{trackNum}";

                    // TryAdd caches the Q value list for each track only on the first pass, so
                    // later calls reuse the same RcValue objects. A null lookup result is cached
                    // as well, and the check below then skips that track.
                    _stereoLinkRcValues.TryAdd(trackName,
                        SectionGroups
                            .FirstOrDefault(n => n.Name == "Loop")?
                            .Sections.FirstOrDefault(s => s.Name == trackName)?
                            .ValueGroups.FirstOrDefault()?
                            .Values.Where(v => v.Name == "Q")
                            .ToList());

                    // At least six Q values are needed, because the pairs sit at indexes 0/1
                    // (mic), 2/3 (inst 1) and 4/5 (inst 2).
                    if (!(_stereoLinkRcValues.TryGetValue(trackName, out tempValues) && tempValues != null &&
                          tempValues.Count >= 6))
                    {
                        continue;
                    }

                    tempValues[0].DisplayName = StereoLinkMic ? "Mic" : "Mic 1";
                    tempValues[1].IsVisible = !StereoLinkMic;
                    tempValues[2].DisplayName = StereoLinkInst1 ? "Inst 1" : "Inst 1 Left";
                    tempValues[3].IsVisible = !StereoLinkInst1;
                    tempValues[4].DisplayName = StereoLinkInst2 ? "Inst 2" : "Inst 2 Left";
                    tempValues[5].IsVisible = !StereoLinkInst2;
                }
            }

            // Handle Effect specific EQ section visibility.
            sg = SectionGroups.FirstOrDefault(n => n.Name == "Input")!;
            // The Input group is optional; without it the EQ sections are left as they are.
            if (sg != null)
            {
                EvaluateStereoLinkSection(sg,
                    "EQ_MIC1", "EQ_MIC2", StereoLinkMic, "EQ: Mic", "EQ: Mic1");
                EvaluateStereoLinkSection(sg,
                    "EQ_INST1L", "EQ_INST1R", StereoLinkInst1, "EQ: INST1", "EQ: INST1 Left");
                EvaluateStereoLinkSection(sg,
                    "EQ_INST2L", "EQ_INST2R", StereoLinkInst2, "EQ: INST2", "EQ: INST2 Left");
            }

            // Handle output section/group visibility.
            sg = SectionGroups.FirstOrDefault(n => n.Name == "Output")!;
            if (sg != null)
            {
                EvaluateStereoLinkSection(sg,
                    "EQ_MAINOUTL", "EQ_MAINOUTR", StereoLinkMain, "EQ:Main Out", "EQ:Main Out Left");
                EvaluateStereoLinkSection(sg,
                    "EQ_SUBOUT1L", "EQ_SUBOUT1R", StereoLinkSub1, "EQ:Sub1 Out", "EQ:Sub1 Out Left");
                EvaluateStereoLinkSection(sg,
                    "EQ_SUBOUT2L", "EQ_SUBOUT2R", StereoLinkSub2, "EQ:Sub2 Out", "EQ:Sub2 Out Left");

                // This section is assumed to have six value groups. Each even index is the left or
                // combined group, whose label changes. The odd index after it holds the
                // right-channel values, which are hidden when linked.
                var section = sg.Sections.FirstOrDefault(s => s.SectionName == "Routing:Track")!;
                if (section != null)
                {
                    section.ValueGroups[0].DisplayName = StereoLinkMain ? "Main" : "Main Left";
                    foreach (var v in section.ValueGroups[1].Values)
                        v.IsVisible = !StereoLinkMain;

                    section.ValueGroups[2].DisplayName = StereoLinkSub1 ? "Sub1" : "Sub1 Left";
                    foreach (var v in section.ValueGroups[3].Values)
                        v.IsVisible = !StereoLinkSub1;

                    section.ValueGroups[4].DisplayName = StereoLinkSub2 ? "Sub2" : "Sub2 Left";
                    foreach (var v in section.ValueGroups[5].Values)
                        v.IsVisible = !StereoLinkSub2;
                }

                // This section uses the same six-group layout and flag mapping as Routing:Track.
                section = sg.Sections.FirstOrDefault(s => s.SectionName == "Routing:Input/Rhythm")!;
                if (section != null)
                {
                    section.ValueGroups[0].DisplayName = StereoLinkMain ? "Main" : "Main Left";
                    foreach (var v in section.ValueGroups[1].Values)
                        v.IsVisible = !StereoLinkMain;

                    section.ValueGroups[2].DisplayName = StereoLinkSub1 ? "Sub1" : "Sub1 Left";
                    foreach (var v in section.ValueGroups[3].Values)
                        v.IsVisible = !StereoLinkSub1;

                    section.ValueGroups[4].DisplayName = StereoLinkSub2 ? "Sub2" : "Sub2 Left";
                    foreach (var v in section.ValueGroups[5].Values)
                        v.IsVisible = !StereoLinkSub2;
                }
            }

            // Handle mixer section/group visibility.
            sg = SectionGroups.FirstOrDefault(n => n.Name == "Mixer")!;
            if (sg != null)
            {
                var key = "MixerOutput";
                // The mixer output list is cached on first use. It is expected to hold Main, Sub1
                // and Sub2 as left/right pairs at indexes 0 to 5.
                _stereoLinkRcValues.TryAdd(key,
                    sg.Sections
                        .FirstOrDefault(s => s.SectionName == "Output")?
                        .ValueGroups[0].Values.ToList()
                );
                tempValues = _stereoLinkRcValues[key];
                tempValues[0].DisplayName = StereoLinkMain ? "Main Level" : "Main L: Level";
                tempValues[1].IsVisible = !StereoLinkMain;
                tempValues[2].DisplayName = StereoLinkSub1 ? "Sub1 Level" : "Sub1 L: Level";
                tempValues[3].IsVisible = !StereoLinkSub1;
                tempValues[4].DisplayName = StereoLinkSub2 ? "Sub2 Level" : "Sub2 L: Level";
                tempValues[5].IsVisible = !StereoLinkSub2;

                key = "MixerInput";
                // The mixer input list needs twelve values. Indexes 0 to 5 are the mute pairs for
                // mic, inst 1 and inst 2, and indexes 6 to 11 are the level pairs in the same
                // order.
                _stereoLinkRcValues.TryAdd(key,
                    sg.Sections
                        .FirstOrDefault(s => s.SectionName == "Input")?
                        .ValueGroups[0].Values.ToList()
                );
                tempValues = _stereoLinkRcValues[key];
                tempValues[0].DisplayName = StereoLinkMic ? "Mic: Mute" : "Mic 1: Mute";
                tempValues[1].IsVisible = !StereoLinkMic;
                tempValues[2].DisplayName = StereoLinkInst1 ? "Inst 1: Mute" : "Inst 1 L: Mute";
                tempValues[3].IsVisible = !StereoLinkInst1;
                tempValues[4].DisplayName = StereoLinkInst2 ? "Inst 2: Mute" : "Inst 2 L: Mute";
                tempValues[5].IsVisible = !StereoLinkInst2;
                tempValues[6].DisplayName = StereoLinkMic ? "Mic: Level" : "Mic 1: Level";
                tempValues[7].IsVisible = !StereoLinkMic;
                tempValues[8].DisplayName = StereoLinkInst1 ? "Inst 1: Level" : "Inst 1 L: Level";
                tempValues[9].IsVisible = !StereoLinkInst1;
                tempValues[10].DisplayName = StereoLinkInst2 ? "Inst 2: Level" : "Inst 2 L: Level";
                tempValues[11].IsVisible = !StereoLinkInst2;
            }
        }
        catch (Exception ex)
        {
            // The exception is kept in LastException and logged as an error. The caller continues
            // without it.
            LastException = ex;
            LogNotificationMessage(NotifyMessageLevel.Error,
                $"RcFile.EvaluateStereoLink() Exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Renames the main section and shows or hides the stereo section by removing it from
    /// sg.Sections or putting it back. Both sections are cached in _stereoLinkSections the first
    /// time they are found. This matters because a removed stereo section can no longer be found by
    /// searching sg.Sections.
    /// </summary>
    private void EvaluateStereoLinkSection(RcValueSectionGroup sg, string mainKey, string stereoKey,
        bool boolStereoLink,
        string trueDisplayName, string falseDisplayName)
    {
        RcValueSection? section;

        if (!_stereoLinkSections.ContainsKey(mainKey))
        {
            section = sg.Sections
                .FirstOrDefault(s => s.Name == mainKey);
            if (section != null)
                _stereoLinkSections.Add(mainKey, section);
        }

        // If the main section was never found, nothing changes, and the stereo section is left
        // alone as well.
        if (!_stereoLinkSections.TryGetValue(mainKey, out section) || section == null) return;
        section.DisplayName = boolStereoLink ? trueDisplayName : falseDisplayName;

        // ReSharper disable once InvertIf
        if (!_stereoLinkSections.ContainsKey(stereoKey))
        {
            section = sg.Sections.FirstOrDefault(s => s.Name == stereoKey);
            if (section != null)
                _stereoLinkSections.Add(stereoKey, section);
        }

        if (!_stereoLinkSections.ContainsKey(stereoKey))
            return;

        section = _stereoLinkSections[stereoKey];
        section.IsVisible = !boolStereoLink;
        // Removal happens only while the section is still in the list, so repeated calls with the
        // same flag do nothing.
        if (!section.IsVisible && sg.Sections.Contains(section))
            sg.Sections.Remove(section);

        // When unlinking, the stereo section is put back directly after its main section. For
        // example, if EQ_MIC1 sits at index 3, EQ_MIC2 is inserted at index 4.
        if (section.IsVisible && !sg.Sections.Contains(section))
            sg.Sections.Insert(sg.Sections.IndexOf(_stereoLinkSections[mainKey]) + 1, section);
    }


    ~RcFile()
    {
        // Unhook also runs from the finalizer, so it executes on the finalizer thread whenever the
        // object is collected.
        Unhook();
    }

    /// <summary>
    /// Shows the BPM picker for a WAV file and returns the chosen BpmInfo, or null when the dialog
    /// is cancelled. wavInfo.BpmInfo is cleared first, so a cancel leaves it null.
    /// </summary>
    private async Task<BpmInfo?> GetBpmInfo(WavInfo wavInfo)
    {
        wavInfo.BpmInfo = null;
        var rhythmBeat = GetRcValue("mem", "RHYTHM", "F").DisplayValue;
        var beats = 4;
        var rhythmNote = 4;

        // Splits the memory's rhythm beat display value, so "3/4" gives beats 3 and note 4.
        // Without a usable slash the 4/4 defaults stay. If a parse fails after the slash test,
        // int.TryParse writes 0 to its out argument.
        var slash = rhythmBeat.IndexOf('/');
        if (slash > 0 && slash < rhythmBeat.Length - 1 &&
            int.TryParse(rhythmBeat[..slash], out beats) &&
            int.TryParse(rhythmBeat[(slash + 1)..], out rhythmNote))
        {
            // do nothing ...
        }

        var timeSig = new TimeSignature(beats, rhythmNote);
        var bpmPopup = new BpmPickerDialog
        {
            HeaderTitle = $"{Name} ({Tempo}BPM@{rhythmBeat})",
            Tempo = Tempo,
            BindingContext = wavInfo,
            MemoryTimeSignature = timeSig
        };

        await RC600_Editor.Services.DialogService.ShowPopupAsync(bpmPopup);

        var manualBpm = bpmPopup.ManualBpm;
        var useManual = false;
        // A manual BPM of -1 marks a cancelled dialog.
        if (Convert.ToInt32(manualBpm) == -1)
            return null;

        if (bpmPopup.SelectedItem is BpmInfo bpmInfo)
        {
            wavInfo.BpmInfo = bpmInfo;
            // The manual entry wins only when it differs from the selected BPM after rounding to
            // one decimal and lies between 40 and 300. With 120.04 selected and 120.0 typed, both
            // round to 120.0, so the detected value is kept. With 126 typed, the manual value is
            // used.
            if (Math.Round(bpmInfo.Bpm, 1) != Math.Round(manualBpm, 1))
                if (manualBpm is >= 40 and <= 300)
                    useManual = true;
        }
        else if (manualBpm is >= 40 and <= 300)
        {
            useManual = true;
        }

        if (useManual)
            wavInfo.SetManualBpm(manualBpm, beats, rhythmNote);

        // Returns whatever BpmInfo the WAV info holds after the selection or SetManualBpm.
        return wavInfo.BpmInfo;
    }

    /// <summary>
    /// Reads the integer under parentSection/elementName/nodeName and maps it through the named
    /// value definition's ValuePairs. Convert.ToInt32 on a null string yields 0, so a missing node
    /// maps to index 0.
    /// </summary>
    public static string? GetDisplayValue(XElement parentSection, string elementName, string nodeName,
        string valueDefName)
    {
        var element = parentSection.Element(elementName);
        if (element == null) return null;
        var xmlValue = Convert.ToInt32(element.Element(nodeName)?.Value);
        if (!CommonObjectService.RcValueDefs.TryGetValue(valueDefName, out var valueDef)) return null;

        if (valueDef.IsBitwise && xmlValue > 0)
        {
            // For bitwise definitions, a positive raw value collapses to MaxValue when all of
            // MaxValue's bits are set, and to MinValue otherwise. With MaxValue 3, a raw value of
            // 7 gives 3 because 3 & 7 is 3, while a raw value of 2 gives MinValue.
            xmlValue = (valueDef.MaxValue & xmlValue) == valueDef.MaxValue ? valueDef.MaxValue : valueDef.MinValue;
        }

        var displayValue = valueDef.ValuePairs[xmlValue];
        return displayValue;
    }

    /// <summary>
    /// A null fragment falls back to MainFrag. The whole fragment is parsed on every call, and
    /// DescendantsAndSelf lets the root itself match. Every failure is logged as an error and
    /// returns null.
    /// </summary>
    public XElement? GetElement(string xmlFrag, string elementName)
    {
        xmlFrag ??= MainFrag;
        if (string.IsNullOrWhiteSpace(xmlFrag))
        {
            LogNotificationMessage(
                NotifyMessageLevel.Error,
                $"Xml fragment empty for element '{elementName}' in file '{FileName}'"
            );
            return null;
        }

        try
        {
            var root = XElement.Parse(xmlFrag);
            var el = root
                .DescendantsAndSelf(elementName)
                .FirstOrDefault();

            if (el == null)
            {
                LogNotificationMessage(
                    NotifyMessageLevel.Error,
                    $"Element '{elementName}' not found in file '{FileName}'"
                );
            }

            return el;
        }
        catch (XmlException xe)
        {
            LogNotificationMessage(
                NotifyMessageLevel.Error,
                $"Malformed XML for element '{elementName}' in file '{FileName}': {xe.Message}"
            );
            return null;
        }
    }

    public string GetFragment(string startString, string endString)
    {
        return XmlHelper.GetFragment(Xml, startString, endString);
    }

    /// <summary>
    /// Runs TurdPolish on the text before checking it. Then the root-node, ifx and tfx fragments
    /// are extracted, and each one present is parsed on its own. A fragment that is absent does not
    /// fail the check. Only XmlException is turned into false; other exceptions reach the caller.
    /// </summary>
    private bool TryValidateXml(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return false;
        try
        {
            var polished = TurdPolish(xml, true);
            var main = XmlHelper.GetFragment(polished, "<" + _rootNodeName, "</" + _rootNodeName + ">");
            var directory = XmlHelper.GetFragment(polished, "<ifx", "</ifx>");
            var takes = XmlHelper.GetFragment(polished, "<tfx", "</tfx>");

            if (!string.IsNullOrWhiteSpace(main))
                XElement.Parse(main);
            if (!string.IsNullOrWhiteSpace(directory))
                XElement.Parse(directory);
            if (!string.IsNullOrWhiteSpace(takes))
                XElement.Parse(takes);

            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the hardware name and revision from the database element's attributes and sets Is505,
    /// Is600 and TrackCount. Any name other than RC-505MK2, including none, gives six tracks.
    /// Errors are stored in LastException without being logged.
    /// </summary>
    private void GetHardwareDetails(RcDrive? connectedDrive)
    {
        try
        {
            var databaseElement = GetElement(DatabaseFrag, "database");

            if (databaseElement == null)
                return;

            HardwareName = databaseElement.Attributes("name").FirstOrDefault()?.Value;
            HardwareRevision = databaseElement.Attributes("revision").FirstOrDefault()?.Value;
            _databaseFrag = null;

            Is505 = HardwareName == "RC-505MK2";
            Is600 = HardwareName == "RC-600";
            TrackCount = Is505 ? 5 : 6;

            // The file's hardware is copied to the drive only when the drive has none yet, the
            // file is not a system file and the file has a name to give.
            if (connectedDrive != null &&
                string.IsNullOrWhiteSpace(connectedDrive.HardwareName)
                && !IsSystemFile
                && !string.IsNullOrWhiteSpace(HardwareName))
            {
                connectedDrive.SetHardware(HardwareName, HardwareRevision);
            }

            // When the file names no hardware, the connected drive's name and revision are used
            // instead, and the flags and track count are derived again from them.
            if (string.IsNullOrWhiteSpace(HardwareName) && connectedDrive != null &&
                !string.IsNullOrWhiteSpace(connectedDrive.HardwareName))
            {
                HardwareName = connectedDrive.HardwareName;
                HardwareRevision = connectedDrive.HardwareRevision;

                Is505 = HardwareName == "RC-505MK2";
                Is600 = HardwareName == "RC-600";
                TrackCount = Is505 ? 5 : 6;
            }
        }
        catch (Exception e)
        {
            LastException = e;
        }
    }

    /// <summary>
    /// Returns MASTER/A as the tempo, or -1 when there is no MASTER element. A missing A child
    /// converts to 0.
    /// </summary>
    public int GetMasterTempo()
    {
        var bankElement = MainElement.Element("MASTER");
        return bankElement != null
            ? Convert.ToInt32((bankElement.Element("A")?.Value))
            : -1;
    }

    /// <summary>
    /// Returns MASTER/D as the measures, with the same -1 and 0 cases as GetMasterTempo.
    /// </summary>
    public int GetMasterMeasures()
    {
        var bankElement = MainElement.Element("MASTER");
        return bankElement != null
            ? Convert.ToInt32((bankElement.Element("D")?.Value))
            : -1;
    }

    /// <summary>
    /// For memory files, each child of NAME holds one character code, so children 72 and 105 build
    /// "Hi". The result is trimmed. Other files keep the current _name, trimmed. A missing main
    /// element yields the literal "null".
    /// </summary>
    private string GetName()
    {
        if (IsMemoryFile)
        {
            _name = string.Empty;
            var mainElement = MainElement;
            if (mainElement == null)
            {
                _name = "null";
                return _name;
            }

            var nameCharacters = mainElement.Element("NAME");
            if (nameCharacters != null)
                foreach (var charElement in nameCharacters.Elements())
                {
                    // int.Parse throws on a non-numeric child, and GetName does not catch that.
                    var i = int.Parse(charElement.Value);
                    _name += (char)i;
                }
        }

        _name = _name?.Trim() ?? string.Empty;
        return _name;
    }

    /// <summary>
    /// Looks up a value by root, parent and name in AllValues first. For the "mem" root that result
    /// is final even when it is null. Other roots are next searched in the bank section named by
    /// the parent's first two characters. After that, a new RcValue is built from the node
    /// definitions, reusing a matching entry in DirtyValues when there is one.
    /// </summary>
    internal RcValue GetRcValue(string rootNodeName, string parentNodeName, string name)
    {
        var rcValue = AllValues.FirstOrDefault(v =>
            v.RootNodeName == rootNodeName && v.ParentNodeName == parentNodeName && v.Name == name);

        if (rcValue != null || rootNodeName == "mem") return rcValue;

        try
        {
            // A parent name shorter than two characters throws here, and the catch then returns
            // null.
            var bankDetails = parentNodeName.Substring(0, 2);
            var bank = AllValues.FirstOrDefault(v =>
                v.RootNodeName == "mem" && v.ParentNodeName == "Bank" && v.Name == bankDetails)!;
            rcValue = bank?.ValueSection?.AllValues.FirstOrDefault(v =>
                v.RootNodeName == rootNodeName && v.ParentNodeName == parentNodeName &&
                v.Name == name);

            if (rcValue != null) return rcValue;

            var groupOrder = GetXmlValue(rootNodeName, parentNodeName, name);
            // Blocks on the asynchronous node definition load, so this path waits synchronously
            // for it to finish.
            var nodeDefinitions = CommonObjectService.GetNodeDefinitions(IsSystemFile).GetAwaiter().GetResult();
            var groupDef = nodeDefinitions.Element(rootNodeName)?
                .Elements(parentNodeName)
                .FirstOrDefault()?
                .Elements(name)
                .FirstOrDefault();
            var rcValueDefName = groupDef?.Element("ValueDef")?.Value;

            RcValueDefs.TryGetValue(rcValueDefName, out var valueDef);

            int? order = null;
            if (groupDef?.Attribute("valueOrder") != null)
                order = Convert.ToInt32(groupDef.Attribute("valueOrder")?.Value);

            var valueType = "standard";
            if (groupDef?.Attribute("valueType") != null)
                valueType = groupDef.Attribute("valueType")?.Value;

            var displayName = groupDef?.Element("DisplayName")?.Value;
            rcValue = DirtyValues.Find(r => r.Name == name && r.ParentNodeName == parentNodeName) ??
                      new RcValue(MemoryName, displayName, name, parentNodeName, rootNodeName, groupOrder,
                          valueDef, valueType, GetFactoryDefault(rootNodeName, parentNodeName, name));
            rcValue.ValueSection = bank?.ValueSection;
            rcValue.ValueGroup = bank?.ValueGroup;
            rcValue.PropertyChanged += RcValue_PropertyChanged;
            // A missing valueOrder attribute gives 999, which places the value after any
            // explicitly ordered ones.
            rcValue.Order = order ?? 999;

            return rcValue;
        }
        catch (Exception e)
        {
            // Any failure in the fallback path is stored in LastException and turned into a null
            // result.
            LastException = e;
            return null;
        }
    }
}
