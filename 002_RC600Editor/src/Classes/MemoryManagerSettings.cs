using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RC600_Editor.Services;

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
/// The memory manager's choices: the settings basket, what the documents include, and the pedal
/// flags of the pedal assignment section (mode 1-3 pedals, ext pedals, and the 505's play and undo
/// pedals), each group with a command that ticks all of it, or clears it when all are ticked.
/// </summary>
public partial class MemoryManagerSettings : ObservableObject
{
    public ObservableCollection<RcBasketValue> BasketValues { get; } = [];
    public bool IncludeSongNotes { get; set; } = true;
    public bool IncludeAssignNotes { get; set; } = true;
    public bool IncludeTrackNotes { get; set; } = true;

    public Brush BackgroundBrush => CommonObjectService.BackgroundBrush;
    public Color LabelTextColor => CommonObjectService.LabelTextColor;

    [ObservableProperty] private bool _copyAllSettings;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Is505))] private bool _is600 = true;
    public bool Is505 => !Is600;

    [ObservableProperty] private bool _mode1_Pedal1, _mode1_Pedal2, _mode1_Pedal3, _mode1_Pedal4, _mode1_Pedal5, _mode1_Pedal6, _mode1_Pedal7, _mode1_Pedal8, _mode1_Pedal9;
    [ObservableProperty] private bool _mode2_Pedal1, _mode2_Pedal2, _mode2_Pedal3, _mode2_Pedal4, _mode2_Pedal5, _mode2_Pedal6, _mode2_Pedal7, _mode2_Pedal8, _mode2_Pedal9;
    [ObservableProperty] private bool _mode3_Pedal1, _mode3_Pedal2, _mode3_Pedal3, _mode3_Pedal4, _mode3_Pedal5, _mode3_Pedal6, _mode3_Pedal7, _mode3_Pedal8, _mode3_Pedal9;
    [ObservableProperty] private bool _ext_Pedal1, _ext_Pedal2, _ext_Pedal3, _ext_Pedal4, _ext_ExpPedal1, _ext_ExpPedal2;
    [ObservableProperty] private bool _play_Pedal1, _play_Pedal2, _play_Pedal3, _play_Pedal4, _play_Pedal5, _play_FxPedal1, _play_FxPedal2, _play_FxPedal3, _play_FxPedal4, _play_FxPedal5;
    [ObservableProperty] private bool _undo_Pedal1, _undo_Pedal2, _undo_Pedal3, _undo_Pedal4, _undo_Pedal5, _undo_FxPedal1, _undo_FxPedal2, _undo_FxPedal3, _undo_FxPedal4, _undo_FxPedal5;

    [RelayCommand] private void ToggleAllmode1Pedals() => ToggleAll("Mode1_");
    [RelayCommand] private void ToggleAllmode2Pedals() => ToggleAll("Mode2_");
    [RelayCommand] private void ToggleAllmode3Pedals() => ToggleAll("Mode3_");
    [RelayCommand] private void ToggleAllextPedals() => ToggleAll("Ext_");
    [RelayCommand] private void ToggleAll505PlayPedals() => ToggleAll("Play_");
    [RelayCommand] private void ToggleAll505UndoPedals() => ToggleAll("Undo_");

    private void ToggleAll(string group)
    {
        var flags = GetType().GetProperties().Where(p => p.Name.StartsWith(group) && p.PropertyType == typeof(bool)).ToList();
        var value = flags.Any(p => !(bool)p.GetValue(this)!);
        foreach (var flag in flags) flag.SetValue(this, value);
    }
}
