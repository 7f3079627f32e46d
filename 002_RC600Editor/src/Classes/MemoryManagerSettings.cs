using System.Collections.ObjectModel;

namespace RC600_Editor.Classes;

/// <summary>
/// A value put in the memory manager's settings basket, to be copied to other memories or listed
/// in the documents.
/// </summary>
public class RcBasketValue(RcValue rcValue)
{
    public RcValue RcValue { get; } = rcValue;
    public string Key => RcValue.Key;
    public string Name => RcValue.Name;
    public string ParentNodeName => RcValue.ParentNodeName;
    public string RootNodeName => RcValue.RootNodeName;
    public string ValueDefName => RcValue.ValueDef?.Name;
}

/// <summary>
/// The memory manager's choices: the settings basket and what the documents include.
/// </summary>
public partial class MemoryManagerSettings : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public ObservableCollection<RcBasketValue> BasketValues { get; } = [];
    public bool IncludeSongNotes { get; set; } = true;
    public bool IncludeAssignNotes { get; set; } = true;
    public bool IncludeTrackNotes { get; set; } = true;
}
