using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RC600_Editor.Classes;

/// <summary>
/// A clip in the WAV studio's palette: a WAV file with its own tempo, the session tempo it is
/// played at, and the level it brings to the slots it is placed in.
/// </summary>
public class PaletteItem : INotifyPropertyChanged
{
    private double _tempo;
    private double _targetTempo;
    private double _measures;
    private int _playLevel = 100;
    private bool _isSelected;
    private bool _isOutputFile;

    public PaletteItem(string fileName)
    {
        FileName = fileName;
        WavInfo = new WavInfo(fileName);
    }

    public string FileName { get; }

    public WavInfo WavInfo { get; }

    /// <summary>
    /// The clip's own tempo.
    /// </summary>
    public double Tempo { get => _tempo; set { _tempo = value; OnPropertyChanged(); } }

    /// <summary>
    /// The session tempo; a time stretch goes from Tempo to this.
    /// </summary>
    public double TargetTempo { get => _targetTempo; set { _targetTempo = value; OnPropertyChanged(); } }

    /// <summary>
    /// The clip's length in bars at TargetTempo.
    /// </summary>
    public double Measures { get => _measures; private set { _measures = value; OnPropertyChanged(); } }

    /// <summary>
    /// 0 to 200, 100 plays the clip as it is.
    /// </summary>
    public int PlayLevel { get => _playLevel; set { _playLevel = value; OnPropertyChanged(); } }

    public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }

    public bool IsOutputFile { get => _isOutputFile; set { _isOutputFile = value; OnPropertyChanged(); } }

    public void CalculateMeasures(double tempo, int beatsInBar)
    {
        TargetTempo = tempo;
        Measures = Math.Round(WavInfo.Duration * tempo / 60 / beatsInBar, 2);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnPropertyChanged([CallerMemberName] string name = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
