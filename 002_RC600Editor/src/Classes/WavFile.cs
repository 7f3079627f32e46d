using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RC600_Editor.Classes;

/// <summary>
/// The WAV of one track slot of a memory (WAVE/nnn_t). FileLocation is empty when the slot holds
/// no WAV. Playing it is in WavFile.Audio.cs.
/// </summary>
public partial class WavFile : INotifyPropertyChanged
{
    private bool _exists;
    private string _fileLocation;

    public WavFile(Guid id, string fileLocation)
    {
        Id = id;
        FileLocation = fileLocation;
        Exists = File.Exists(fileLocation);
    }

    /// <summary>
    /// The id of the memory the slot belongs to.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// The zero-based track slot.
    /// </summary>
    public int Index { get; set; }

    public int TrackNumber => Index + 1;

    public string Name => Path.GetFileName(FileLocation);

    /// <summary>
    /// The WAV's length in seconds, as the audio manager shows it.
    /// </summary>
    public string Length => Exists ? $"{new WavInfo(FileLocation).Duration:0.000} s" : string.Empty;

    /// <summary>
    /// The track slot folder, whether or not it exists yet.
    /// </summary>
    public string DirectoryName { get; set; }

    public bool Exists
    {
        get => _exists;
        set
        {
            _exists = value;
            OnPropertyChanged();
        }
    }

    public string FileLocation
    {
        get => _fileLocation;
        set
        {
            _fileLocation = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public void OnPropertyChanged([CallerMemberName] string name = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
