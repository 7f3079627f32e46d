using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RC600_Editor.Classes;

namespace RC600_Editor.ViewModels;

/// <summary>
/// One track of the memory the task view shows: the track section TrackName names ("Track 3" is
/// the section TRACK3), found again when the file rebuilds its tree.
/// </summary>
public partial class TaskTrackViewModel : ObservableObject
{
    private RcFile? _rcFile;

    [ObservableProperty]
    private string? _trackName;

    [ObservableProperty]
    private RcValueSection? _section;

    public void Attach(RcFile? rcFile)
    {
        if (_rcFile != null) _rcFile.PropertyChanged -= RcFile_PropertyChanged;
        _rcFile = rcFile;
        if (_rcFile != null) _rcFile.PropertyChanged += RcFile_PropertyChanged;
        FindSection();
    }

    private void RcFile_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RcFile.SectionGroups)) FindSection();
    }

    private void FindSection()
    {
        var name = TrackName?.Replace(" ", string.Empty).ToUpperInvariant();
        Section = _rcFile?.SectionGroups.SelectMany(g => g.Sections).FirstOrDefault(s => s.Name == name);
    }
}
