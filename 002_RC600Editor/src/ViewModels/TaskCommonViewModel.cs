using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RC600_Editor.Classes;

namespace RC600_Editor.ViewModels;

/// <summary>
/// The common information of the memory the task view shows: its name, tempo and beat, and the
/// file itself for its song sections. It follows the attached file's changes until detached.
/// </summary>
public class TaskCommonViewModel : ObservableObject, IDisposable
{
    private RcFile? _rcFile;

    public RcFile? RcFile => _rcFile;

    public string? Name => _rcFile?.StringName;

    public double Tempo => _rcFile?.Tempo ?? 0;

    public string? TimeSignature => _rcFile?.TimeSignature;

    /// <summary>
    /// Null detaches from the previous file.
    /// </summary>
    public void Attach(RcFile? rcFile)
    {
        if (_rcFile != null) _rcFile.PropertyChanged -= RcFile_PropertyChanged;
        _rcFile = rcFile;
        if (_rcFile != null) _rcFile.PropertyChanged += RcFile_PropertyChanged;
        OnPropertyChanged(string.Empty);
    }

    private void RcFile_PropertyChanged(object? sender, PropertyChangedEventArgs e) => OnPropertyChanged(string.Empty);

    public void Dispose() => Attach(null);
}
