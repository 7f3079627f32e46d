using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using CommunityToolkit.Mvvm.Messaging;
using RC600_Editor.Services;

namespace RC600_Editor.Classes;

/// <summary>
/// The body of RcFile: one memory (MEMORYnnnA/B.RC0) or system (SYSTEM1/2.RC0) file of the looper.
/// The file text stays as read; the main, ifx and tfx elements are parsed from their fragments,
/// and the section tree (section group, section, value group, value) is built from the node
/// definitions for the values the file holds. Notes live in the drive's editor file.
/// </summary>
public partial class RcFile
{
    private readonly Dictionary<string, List<RcValue>?> _stereoLinkRcValues = new();
    private readonly Dictionary<string, RcValueSection> _stereoLinkSections = new();
    private readonly Dictionary<string, string> _notes = new();
    private readonly string _rootNodeName;
    private readonly bool _isSystemFile;
    private string _name;
    private string _newName;
    private string _memoryName;
    private string _memoryNumber;
    private int _memoryId = -1;
    private string _fileName;
    private string _xml;
    private string _mainFrag;
    private string _ifxFrag;
    private string _tfxFrag;
    private string _databaseFrag;
    private XElement _mainElement;
    private XElement _iFxElement;
    private XElement _tFxElement;
    private bool _isFirstReload = true;
    private bool _isActualReload;
    private bool _isInitializing;
    private bool _isInitialized;
    private bool _isSelected;
    private bool _isDirty;
    private bool _playAllState;
    private string _playAllWavsLabelText;
    private string _timeSignature;
    private List<WavFile> _wavFiles;
    private ObservableCollection<RcValueSectionGroup> _sectionGroups = [];
    private RcValueSectionGroup _selectedSectionGroup;
    private Dictionary<string, string> _memoryDetails;
    private Exception _lastException;

    public RcFile(string fileName, RcDrive connectedDrive, bool performIntegrityChecks)
    {
        ConnectedDrive = connectedDrive;
        _fileName = fileName;
        var bareName = Path.GetFileNameWithoutExtension(fileName);
        _isSystemFile = bareName.StartsWith("SYSTEM", StringComparison.OrdinalIgnoreCase);
        _rootNodeName = _isSystemFile ? "sys" : "mem";
        WavDir = Path.Combine(Directory.GetParent(fileName)?.Parent?.FullName ?? string.Empty, "WAVE");

        if (_isSystemFile)
        {
            // The system file's two copies are SYSTEM1 and SYSTEM2, as a memory's are A and B.
            FileNameA = fileName[..^5] + "1.RC0";
            FileNameB = fileName[..^5] + "2.RC0";
            _memoryName = bareName;
            _name = bareName;
        }
        else
        {
            // MEMORY001A gives the name MEMORY01 and the number 01, as a set-list entry does.
            FileNameA = fileName[..^5] + "A.RC0";
            FileNameB = fileName[..^5] + "B.RC0";
            _memoryName = bareName[..6] + bareName.Substring(7, 2);
            _memoryNumber = _memoryName[6..];
        }

        if (!TryValidateXml(Xml))
        {
            LastException = new Exception($"{Path.GetFileName(fileName)} does not hold valid looper XML");
            return;
        }

        _databaseFrag = GetFragment("<database", ">") + "</database>";
        GetHardwareDetails(connectedDrive);

        if (performIntegrityChecks)
        {
            IntegrityCheck_FxXml();
            IntegrityCheck_CountValues();
        }

        ReLoad();
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public Guid Id { get; } = Guid.NewGuid();

    public RcDrive ConnectedDrive { get; }

    #region names and files

    public string Name
    {
        get => _name;
        set
        {
            if (_name == value) return;
            _name = value;
            // A new name goes into the NAME element at once, so saving writes it.
            if (IsMemoryFile && MainElement?.Element("NAME") is { } nameElement)
            {
                SetNameCharacters(nameElement, value);
                IsDirty = true;
            }

            OnPropertyChanged();
            OnPropertyChanged(nameof(StringName));
        }
    }

    public string NewName
    {
        get => _newName;
        set => SetField(ref _newName, value);
    }

    public string StringName => IsMemoryFile ? $"{MemoryNumber}: {Name}" : MemoryName;

    public string MemoryName
    {
        get => _memoryName;
        set => SetField(ref _memoryName, value);
    }

    public string MemoryNumber
    {
        get => _memoryNumber;
        set
        {
            SetField(ref _memoryNumber, value);
            OnPropertyChanged(nameof(StringName));
        }
    }

    public int MemoryId
    {
        get => _memoryId;
        set => SetField(ref _memoryId, value);
    }

    public string FileName
    {
        get => _fileName;
        set => SetField(ref _fileName, value);
    }

    public string FileNameA { get; set; }

    public string FileNameB { get; set; }

    public string WavDir { get; set; }

    public string HardwareName { get; set; }

    public string HardwareRevision { get; set; }

    public bool Is505 { get; set; }

    public bool Is600 { get; set; }

    public int TrackCount { get; set; } = 6;

    #endregion

    #region xml

    /// <summary>
    /// The file's text as read; setting it drops the fragments and elements parsed from it.
    /// </summary>
    public string Xml
    {
        get => _xml ??= File.ReadAllText(FileName);
        set
        {
            _xml = value;
            _mainFrag = _ifxFrag = _tfxFrag = null;
            _mainElement = _iFxElement = _tFxElement = null;
        }
    }

    public string IFxNodeName => "ifx";

    public string TFxNodeName => "tfx";

    public string MainFrag => _mainFrag ??= GetFragment("<" + _rootNodeName, "</" + _rootNodeName + ">");

    public string IFxFrag => IsMemoryFile ? _ifxFrag ??= GetFragment("<" + IFxNodeName, "</" + IFxNodeName + ">") : null;

    public string TFxFrag => IsMemoryFile ? _tfxFrag ??= GetFragment("<" + TFxNodeName, "</" + TFxNodeName + ">") : null;

    /// <summary>
    /// The database element's opening tag, closed so it parses; read once when the file loads.
    /// </summary>
    public string DatabaseFrag => _databaseFrag;

    public XElement MainElement => _mainElement ??= GetElement(MainFrag, _rootNodeName);

    public XElement IFxElement => IsMemoryFile ? _iFxElement ??= GetElement(IFxFrag, IFxNodeName) : null;

    public XElement TFxElement => IsMemoryFile ? _tFxElement ??= GetElement(TFxFrag, TFxNodeName) : null;

    public bool IsMemoryFile => !_isSystemFile;

    public bool IsSystemFile => _isSystemFile;

    /// <summary>
    /// The master tempo in BPM (the file stores it times ten).
    /// </summary>
    public double Tempo => IsMemoryFile && MainElement?.Element("MASTER") != null ? GetMasterTempo() / 10d : 0;

    /// <summary>
    /// The rhythm beat as shown, e.g. "4/4".
    /// </summary>
    public string TimeSignature
    {
        get => _timeSignature ??= IsMemoryFile && MainElement != null
            ? GetDisplayValue(MainElement, "RHYTHM", "F", "RhythmBeat")
            : null;
        set => SetField(ref _timeSignature, value);
    }

    /// <summary>
    /// Device files are padded to a fixed size and can carry characters XML does not allow, and
    /// their count element follows the database element. This keeps the declaration, the database
    /// element and the count, and drops the rest, so the text parses once wrapped in one root. A
    /// text that is not a factory template is going back to the looper, so it gets a count when it
    /// has none.
    /// </summary>
    public static string TurdPolish(string xml, bool isFactory)
    {
        if (string.IsNullOrWhiteSpace(xml)) return string.Empty;

        var text = new string(xml.Where(XmlConvert.IsXmlChar).ToArray());
        var start = text.IndexOf("<?xml", StringComparison.Ordinal);
        if (start < 0) start = text.IndexOf("<database", StringComparison.Ordinal);
        if (start > 0) text = text[start..];

        var countEnd = text.LastIndexOf("</count>", StringComparison.Ordinal);
        if (countEnd >= 0) return text[..(countEnd + "</count>".Length)] + Environment.NewLine;

        var databaseEnd = text.LastIndexOf("</database>", StringComparison.Ordinal);
        if (databaseEnd >= 0) text = text[..(databaseEnd + "</database>".Length)];
        return isFactory ? text : text + Environment.NewLine + "<count>0000</count>" + Environment.NewLine;
    }

    /// <summary>
    /// A set-list memory is valid when its mem, ifx and tfx fragments are all there and parse.
    /// </summary>
    public static async Task ValidateMemoryFileAsync(RcSetListEntry entry)
    {
        try
        {
            var polished = TurdPolish(await File.ReadAllTextAsync(entry.FileName), true);
            entry.HasValidXml = new[] { "mem", "ifx", "tfx" }
                .All(node => IsParsable(XmlHelper.GetFragment(polished, $"<{node} ", $"</{node}>")));
        }
        catch (Exception ex)
        {
            entry.HasValidXml = false;
            CommonObjectService.LogError($"Failed to validate {entry.FileName}", ex);
        }

        entry.HadCorruptXml = !entry.HasValidXml;
    }

    private static bool IsParsable(string fragment)
    {
        if (string.IsNullOrWhiteSpace(fragment)) return false;
        try
        {
            XElement.Parse(fragment);
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }

    private XElement GetRootElement(string rootNodeName) =>
        rootNodeName == _rootNodeName ? MainElement
        : rootNodeName == IFxNodeName ? IFxElement
        : rootNodeName == TFxNodeName ? TFxElement
        : null;

    /// <summary>
    /// The stored number of a value; 0 when the node or value is missing.
    /// </summary>
    public int GetXmlValue(string rootNodeName, string parentNodeName, string name) =>
        Convert.ToInt32(GetRootElement(rootNodeName)?.Element(parentNodeName)?.Element(name)?.Value);

    public int? GetFactoryDefault(string rootNodeName, string parentNodeName, string name)
    {
        if (CommonObjectService.FactoryDefaultsCache.TryGetValue($"{rootNodeName}|{parentNodeName}|{name}", out var value))
            return value;
        // Off the calling thread, so a UI thread waiting here doesn't hold up the resource read.
        return Task.Run(() => CommonObjectService.GetFactoryDefaultValue(rootNodeName, parentNodeName, name))
            .GetAwaiter().GetResult();
    }

    public Task<XElement> GetNodeDefinitionsAsync(bool isSystemFile) => CommonObjectService.GetNodeDefinitions(isSystemFile);

    private static void SetNameCharacters(XElement nameElement, string name)
    {
        // One child per character code; the name is padded or cut to the number of children.
        var characters = nameElement.Elements().ToList();
        var padded = (name ?? string.Empty).PadRight(characters.Count);
        for (var i = 0; i < characters.Count; i++)
            characters[i].Value = ((int)padded[i]).ToString();
    }

    /// <summary>
    /// Gives the memory its slot's own name (its memory name, e.g. MEMORY01) in the file text.
    /// </summary>
    public void ResetName()
    {
        var nameFrag = GetFragment("<NAME>", "</NAME>");
        if (string.IsNullOrEmpty(nameFrag)) return;
        var nameElement = XElement.Parse(nameFrag);
        SetNameCharacters(nameElement, MemoryName);
        Xml = Xml.Replace(nameFrag, nameElement.ToString());
        GetName();
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(StringName));
    }

    /// <summary>
    /// Writes the changed values into their elements, rebuilds the text and writes the file, then
    /// reloads so the saved values are the loaded ones.
    /// </summary>
    public async Task Save()
    {
        try
        {
            // A note still waiting for its one-second timer goes to the editor file first.
            foreach (var note in AllValues.Where(v => v.IsNote && v.Note != GetNoteValue(v.Name))) NoteUpdated(note);
            foreach (var value in AllValues.Concat(DirtyValues).Distinct().Where(v => v.IsDirty && !v.IsNote))
            {
                var element = GetRootElement(value.RootNodeName)?.Element(value.ParentNodeName)?.Element(value.Name);
                if (element != null) element.Value = value.Value.ToString();
            }

            RebuildXml();
            await File.WriteAllTextAsync(FileName, Xml);
            IsDirty = false;
            ReLoad();
            LogNotificationMessage(NotifyMessageLevel.Information, $"{StringName} saved to {FileName}");
        }
        catch (Exception ex)
        {
            LastException = ex;
            SendNotificationMessage(NotifyMessageLevel.Error, $"{StringName}: save failed: {ex.Message}", ex);
        }
    }

    #endregion

    #region structure

    public ObservableCollection<RcValueSectionGroup> SectionGroups
    {
        get => _sectionGroups;
        private set => SetField(ref _sectionGroups, value);
    }

    public RcValueSectionGroup SelectedSectionGroup
    {
        get => _selectedSectionGroup;
        set => SetField(ref _selectedSectionGroup, value);
    }

    public List<RcValue> AllValues { get; } = [];

    /// <summary>
    /// Edited values that left the tree (an effect type change), kept so the edit is not lost.
    /// </summary>
    public List<RcValue> DirtyValues { get; } = [];

    public Dictionary<string, RcValueDef> RcValueDefs => CommonObjectService.RcValueDefs;

    public bool IsInitialized
    {
        get => _isInitialized;
        private set => SetField(ref _isInitialized, value);
    }

    public bool IsInitializing => _isInitializing;

    public bool IsFullyInitialized { get; private set; }

    public bool IsDirty
    {
        get => _isDirty;
        set => SetField(ref _isDirty, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public bool IsBeingDragged { get; set; }

    public bool IsBeingDraggedOver { get; set; }

    public Exception LastException
    {
        get => _lastException;
        set
        {
            _lastException = value;
            if (value != null) LogNotificationMessage(NotifyMessageLevel.Error, value.Message, value);
        }
    }

    public void EnsureInitialized()
    {
        if (!IsInitialized && !_isInitializing) BuildStructure();
    }

    public async Task BuildStructureAsync()
    {
        await GetNodeDefinitionsAsync(IsSystemFile);
        if (!IsInitialized) BuildStructure();
    }

    /// <summary>
    /// Builds the section tree: every node definition with a sectionGroup attribute whose node the
    /// file holds becomes a section of that group, with one value per defined value the node
    /// holds (notes come from the editor file). An effect slot also gets the values of its current
    /// type's node (slot_TAG), and dynamic values take their definition from their broadcaster.
    /// </summary>
    public void BuildStructure()
    {
        if (_isInitializing) return;
        _isInitializing = true;
        try
        {
            // The definitions are loaded off the calling thread; later reads hit the caches.
            var definitions = Task.Run(() =>
            {
                _ = CommonObjectService.RcValueDefs;
                return GetNodeDefinitionsAsync(IsSystemFile);
            }).GetAwaiter().GetResult();

            UnhookValues();
            AllValues.Clear();
            _stereoLinkRcValues.Clear();
            _stereoLinkSections.Clear();
            if (IsMemoryFile) GetWavs();

            var groups = new ObservableCollection<RcValueSectionGroup>();
            var roots = IsSystemFile ? new[] { _rootNodeName } : new[] { _rootNodeName, IFxNodeName, TFxNodeName };
            foreach (var rootName in roots)
            {
                var fileRoot = GetRootElement(rootName);
                var definitionRoot = definitions.Element(rootName);
                if (fileRoot == null || definitionRoot == null) continue;

                foreach (var nodeDefinition in definitionRoot.Elements().Where(e => e.Attribute("sectionGroup") != null))
                {
                    var nodeName = nodeDefinition.Name.LocalName;
                    var values = CreateValues(rootName, nodeName, fileRoot.Element(nodeName), nodeDefinition);
                    if (values.Count == 0) continue;

                    var groupName = (string)nodeDefinition.Attribute("sectionGroup");
                    var group = groups.FirstOrDefault(g => g.Name == groupName);
                    if (group == null) groups.Add(group = new RcValueSectionGroup { Name = groupName, Order = groups.Count });
                    var section = group.GetOrAddSection((string)nodeDefinition.Attribute("section") ?? nodeName, nodeName, null);
                    var valueGroup = section.GetOrAddValueGroup((string)nodeDefinition.Attribute("valueGroup") ?? nodeName, null);
                    AddValues(section, valueGroup, values);

                    if (nodeName.StartsWith("TRACK") && int.TryParse(nodeName[5..], out var track) && track <= WavFiles.Count)
                    {
                        section.IsTrackSection = true;
                        section.TrackNumber = track;
                        section.WavFile = WavFiles[track - 1];
                    }

                    var fxType = values.FirstOrDefault(v => v.BroadcastKey == "FxType");
                    if (fxType != null && fxType.ValueDef.Tags.TryGetValue(fxType.Value, out var tag))
                    {
                        var fxNode = $"{nodeName}_{tag}";
                        AddValues(section, valueGroup, CreateValues(rootName, fxNode, fileRoot.Element(fxNode), definitionRoot.Element(fxNode)));
                    }
                }
            }

            SectionGroups = groups;

            foreach (var value in AllValues.Where(v => v.ValueType == "dynamic"))
            {
                var sender = AllValues.FirstOrDefault(s => s.BroadcastOnChange && s.BroadcastKey == value.BroadcastKey &&
                                                           s.ParentNodeName == value.ParentNodeName);
                if (sender != null) DynamicValueDefLookUp(sender, value, sender.DisplayValue);
            }

            // The system file's stored links hold from the start, as a change of them does.
            foreach (var link in AllValues.Where(v => v.BroadcastKey == "StereoLink"))
                UpdateStereoLink(link.BroadcastArgument, link.Value == 1);

            if (IsMemoryFile && ConnectedDrive?.SystemFile is { } systemFile)
            {
                StereoLinkMic = systemFile.StereoLinkMic;
                StereoLinkInst1 = systemFile.StereoLinkInst1;
                StereoLinkInst2 = systemFile.StereoLinkInst2;
                StereoLinkMain = systemFile.StereoLinkMain;
                StereoLinkSub1 = systemFile.StereoLinkSub1;
                StereoLinkSub2 = systemFile.StereoLinkSub2;
            }

            _timeSignature = null;
            IsInitialized = true;
            IsFullyInitialized = true;
        }
        catch (Exception ex)
        {
            LastException = ex;
        }
        finally
        {
            _isInitializing = false;
        }

        if (IsInitialized) EvaluateStereoLink();
    }

    /// <summary>
    /// The values of one node as its definition describes them (see GetNodeValuesAsync, which does
    /// the same for an effect type chosen later).
    /// </summary>
    private List<RcValue> CreateValues(string rootName, string nodeName, XElement fileNode, XElement nodeDefinition)
    {
        var values = new List<RcValue>();
        if (nodeDefinition == null) return values;

        foreach (var definition in nodeDefinition.Elements().Where(e => e.HasElements))
        {
            var name = definition.Name.LocalName;
            var valueType = (string)definition.Attribute("valueType") ?? "standard";
            var isNote = valueType == "Note";
            var element = fileNode?.Element(name);
            if (!isNote && element == null) continue;
            if (!RcValueDefs.TryGetValue(definition.Element("ValueDef")?.Value ?? string.Empty, out var valueDef)) continue;

            var rc = DirtyValues.Find(x => x.RootNodeName == rootName && x.ParentNodeName == nodeName && x.Name == name) ??
                     new RcValue(MemoryName, definition.Element("DisplayName")?.Value ?? name, name, nodeName, rootName,
                         isNote ? 0 : int.Parse(element.Value), valueDef, valueType,
                         isNote ? null : GetFactoryDefault(rootName, nodeName, name));

            rc.Order = (int?)definition.Attribute("valueOrder") ?? 999;
            if (definition.Attribute("isVisible") != null) rc.IsVisible = (bool)definition.Attribute("isVisible");
            if (definition.Attribute("isReadOnly") != null) rc.IsReadOnly = (bool)definition.Attribute("isReadOnly");
            if (definition.Attribute("lookUpPrefix") != null) rc.ValueDefLookupPrefix = (string)definition.Attribute("lookUpPrefix");
            if (definition.Attribute("tag") != null) rc.Tag = (string)definition.Attribute("tag");
            if (definition.Attribute("comment") != null) rc.Comment = (string)definition.Attribute("comment");
            if (definition.Attribute("broadcastKey") != null) rc.BroadcastKey = (string)definition.Attribute("broadcastKey");
            if (definition.Attribute("broadcastArgument") != null) rc.BroadcastArgument = (string)definition.Attribute("broadcastArgument");
            if (definition.Attribute("broadcastOnChange") != null) rc.BroadcastOnChange = (bool)definition.Attribute("broadcastOnChange");

            rc.PropertyChanged -= RcValue_PropertyChanged;
            rc.PropertyChanged += RcValue_PropertyChanged;

            if (isNote)
            {
                rc.Note = GetNoteValue(name);
                rc.NoteUpdated = NoteUpdated;
            }

            if (valueType == "dynamic" && !WeakReferenceMessenger.Default.IsRegistered<ValueBroadcastMessage>(rc))
                WeakReferenceMessenger.Default.Register<ValueBroadcastMessage>(rc, OnValueBroadcastMessageReceived);

            values.Add(rc);
        }

        return values;
    }

    private void AddValues(RcValueSection section, RcValueGroup valueGroup, List<RcValue> values)
    {
        foreach (var value in values)
        {
            value.ValueSection = section;
            value.ValueGroup = valueGroup;
            if (!valueGroup.Values.Contains(value)) valueGroup.Values.Add(value);
            section.AddValue(value);
            if (!AllValues.Contains(value)) AllValues.Add(value);
        }
    }

    /// <summary>
    /// Puts values loaded for an effect type into the sender's section and value group.
    /// </summary>
    public void UpdateNodeValues(RcValue sender, List<RcValue> values, bool broadcastChange)
    {
        AddValues(sender.ValueSection, sender.ValueGroup, values);
        if (!broadcastChange) return;
        foreach (var value in values.Where(v => v.BroadcastOnChange))
            value.BroadcastChange();
    }

    public Task AddFxGroupAsync(RcValue sender, string fxNode, bool broadcastChange) =>
        GetNodeValuesAsync(sender, fxNode, broadcastChange);

    /// <summary>
    /// A dynamic value shows the definition named by its prefix and the broadcaster's text, e.g.
    /// RhythmPattern_ + "USER"; the user rhythm names are filled in for that one.
    /// </summary>
    public void DynamicValueDefLookUp(RcValue sender, RcValue recipient, string displayValue)
    {
        var defName = recipient.ValueDefLookupPrefix + displayValue?.Replace(' ', '_');
        if (!RcValueDefs.TryGetValue(defName, out var valueDef)) return;
        if (defName == "RhythmPattern_USER") UpdateRhythmPattern_USER(valueDef);
        if (recipient.ValueDef != valueDef) recipient.ValueDef = valueDef;
    }

    /// <summary>
    /// The measure length in milliseconds for a stored tempo (BPM times ten) in the current time
    /// signature: 4/4 at 1200 gives 2000.
    /// </summary>
    public int CalculateMeasureLength(int tempo)
    {
        var parts = (TimeSignature ?? "4/4").Split('/');
        if (tempo <= 0 || parts.Length != 2 || !int.TryParse(parts[0], out var beats) ||
            !int.TryParse(parts[1], out var note) || note <= 0)
            return 0;
        return (int)Math.Round(2_400_000d * beats / (note * (double)tempo));
    }

    public bool StereoLinkMic { get; set; }
    public bool StereoLinkInst1 { get; set; }
    public bool StereoLinkInst2 { get; set; }
    public bool StereoLinkMain { get; set; }
    public bool StereoLinkSub1 { get; set; }
    public bool StereoLinkSub2 { get; set; }

    /// <summary>
    /// The link is named by the value's broadcast argument (Mic, Inst1, Inst2, Main, Sub1, Sub2).
    /// The system file hands it on to the memories already built.
    /// </summary>
    public void UpdateStereoLink(string linkName, bool isLinked)
    {
        switch (linkName?.ToUpperInvariant())
        {
            case "MIC": StereoLinkMic = isLinked; break;
            case "INST1": StereoLinkInst1 = isLinked; break;
            case "INST2": StereoLinkInst2 = isLinked; break;
            case "MAIN": StereoLinkMain = isLinked; break;
            case "SUB1": StereoLinkSub1 = isLinked; break;
            case "SUB2": StereoLinkSub2 = isLinked; break;
        }

        if (IsInitialized) EvaluateStereoLink();
        if (!IsSystemFile || ConnectedDrive == null) return;
        foreach (var memory in ConnectedDrive.MemoryList.Where(m => m.IsInitialized))
            memory.UpdateStereoLink(linkName, isLinked);
    }

    /// <summary>
    /// A system preference set to SYSTEM makes the memories follow the system value.
    /// </summary>
    public void UpdateSystemPreference(string preference, string displayValue) =>
        ConnectedDrive?.SetSystemPref(preference, string.Equals(displayValue, "SYSTEM", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Drops the text, the parsed elements and the tree, so the next reads load the file again.
    /// </summary>
    public void SetThingsNull()
    {
        Xml = null;
        _timeSignature = null;
        UnhookValues();
        AllValues.Clear();
        DirtyValues.Clear();
        _stereoLinkRcValues.Clear();
        _stereoLinkSections.Clear();
        _selectedSectionGroup = null;
        SectionGroups = [];
        IsInitialized = false;
        IsFullyInitialized = false;
        IsDirty = false;
    }

    private void UnhookValues()
    {
        foreach (var value in AllValues.Concat(DirtyValues))
        {
            value.PropertyChanged -= RcValue_PropertyChanged;
            WeakReferenceMessenger.Default.UnregisterAll(value);
            value.Unhook();
        }
    }

    /// <summary>
    /// Detaches this file and its values from the messenger and from each other. It also runs from
    /// the finalizer, so it never throws.
    /// </summary>
    public void Unhook()
    {
        try
        {
            WeakReferenceMessenger.Default.UnregisterAll(this);
            UnhookValues();
        }
        catch (Exception ex)
        {
            _lastException = ex;
        }
    }

    #endregion

    #region notes

    public string EditorNote { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Track1Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Track2Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Track3Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Track4Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Track5Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Track6Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign01Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign02Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign03Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign04Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign05Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign06Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign07Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign08Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign09Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign10Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign11Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign12Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign13Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign14Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign15Note { get => GetNoteValue(); set => SetNoteValue(value); }
    public string Assign16Note { get => GetNoteValue(); set => SetNoteValue(value); }

    public string GetAssignNote(int assignNumber) => GetNoteValue($"Assign{assignNumber:00}Note");

    /// <summary>
    /// A memory's notes are kept in the editor file under the memory's index and the note's name.
    /// </summary>
    private string GetNoteValue([CallerMemberName] string noteName = "")
    {
        if (!_notes.TryGetValue(noteName, out var note))
            _notes[noteName] = note = ConnectedDrive?.EditorFile?.GetLocationNote(MemoryId.ToString(), noteName) ?? string.Empty;
        return note;
    }

    private void SetNoteValue(string note, [CallerMemberName] string noteName = "")
    {
        _notes[noteName] = note;
        ConnectedDrive?.EditorFile?.SetLocationNote(MemoryId.ToString(), note, noteName);
        OnPropertyChanged(noteName);
    }

    #endregion

    #region wavs

    public bool HasAssociatedEditorWav { get; set; }

    public string PlayAllWavsLabelText
    {
        get => _playAllWavsLabelText ??= LocalizationResourceManager.Instance.GetString("AUDIOMANAGER_BUTTON_PLAY_ALL_TEXT");
        set => SetField(ref _playAllWavsLabelText, value);
    }

    /// <summary>
    /// One entry per track once GetWavs has run; an entry whose slot holds no WAV doesn't exist.
    /// </summary>
    public List<WavFile> WavFiles => _wavFiles ??= [];

    public WavFile Track01WavFile => WavFiles.ElementAtOrDefault(0);
    public WavFile Track02WavFile => WavFiles.ElementAtOrDefault(1);
    public WavFile Track03WavFile => WavFiles.ElementAtOrDefault(2);
    public WavFile Track04WavFile => WavFiles.ElementAtOrDefault(3);
    public WavFile Track05WavFile => WavFiles.ElementAtOrDefault(4);
    public WavFile Track06WavFile => WavFiles.ElementAtOrDefault(5);

    private static readonly EnumerationOptions WavSearch = new() { MatchCasing = MatchCasing.CaseInsensitive };

    private string TrackFolder(int trackNumber) => Path.Combine(WavDir ?? string.Empty, $"{MemoryId + 1:000}_{trackNumber}");

    private static IEnumerable<string> VisibleWavs(string folder) =>
        Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.WAV", WavSearch).Where(f => (File.GetAttributes(f) & FileAttributes.Hidden) == 0)
            : [];

    /// <summary>
    /// Lists each track's WAV from WAVE/nnn_t (nnn the one-based memory number).
    /// </summary>
    public void GetWavs()
    {
        // The list is built anew, so the old entries let go of their files first.
        if (_wavFiles != null) DisconnectWavFiles();
        var wavFiles = new List<WavFile>();
        for (var track = 1; track <= TrackCount; track++)
        {
            var folder = TrackFolder(track);
            wavFiles.Add(new WavFile(Id, VisibleWavs(folder).FirstOrDefault() ?? string.Empty)
                { Index = track - 1, DirectoryName = folder });
        }

        _wavFiles = wavFiles;
        OnPropertyChanged(nameof(WavFiles));
    }

    /// <summary>
    /// Copies the WAVs of the memory file at fileLocation (its WAVE/nnn_t folders beside its DATA
    /// folder) into this memory's track folders.
    /// </summary>
    public async Task ImportWavs(string fileLocation)
    {
        var sourceWave = Path.Combine(Directory.GetParent(fileLocation)?.Parent?.FullName ?? string.Empty, "WAVE");
        var sourceNumber = Path.GetFileNameWithoutExtension(fileLocation).Substring(6, 3);
        DisconnectWavFiles();
        await Task.Run(() =>
        {
            for (var track = 1; track <= TrackCount; track++)
            {
                var source = Path.Combine(sourceWave, $"{sourceNumber}_{track}");
                var target = TrackFolder(track);
                if (!Directory.Exists(source) || Path.GetFullPath(source) == Path.GetFullPath(target)) continue;
                Directory.CreateDirectory(target);
                foreach (var wav in VisibleWavs(source))
                    File.Copy(wav, Path.Combine(target, Path.GetFileName(wav)), true);
            }
        });
        GetWavs();
    }

    public void DeleteWavs()
    {
        DisconnectWavFiles();
        for (var track = 1; track <= TrackCount; track++)
        {
            var folder = TrackFolder(track);
            if (!Directory.Exists(folder)) continue;
            foreach (var wav in Directory.EnumerateFiles(folder, "*.WAV", WavSearch).ToList())
                File.Delete(wav);
        }

        GetWavs();
    }

    public void StopAllWavs()
    {
        foreach (var wavFile in WavFiles) wavFile.StopAudio();
    }

    /// <summary>
    /// Stops and releases the track WAVs before their files are moved or deleted.
    /// </summary>
    public void DisconnectWavFiles()
    {
        foreach (var wavFile in WavFiles)
        {
            wavFile.StopAudio();
            wavFile.Disconnect();
        }
    }

    #endregion

    #region messages

    public void SendNotificationMessage(NotifyMessageLevel level, string message, Exception error = null, int delayTimeMs = 0)
    {
        if (ConnectedDrive != null)
            ConnectedDrive.SendNotificationMessage(level, message, error, delayTimeMs);
        else
            WeakReferenceMessenger.Default.Send(new NotificationMessage(new NotificationMessagePayload(level, message, error)));
    }

    public void LogNotificationMessage(NotifyMessageLevel level, string message, Exception error = null) =>
        CommonObjectService.LogMessage(level, $"{MemoryName}: {message}", error);

    private void SetField<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    #endregion
}
