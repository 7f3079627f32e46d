/*
 * Top-level holder for the studio: it owns the current WavStudioSession, created in the
 * constructor, and the WavDirectory being browsed, and it raises PropertyChanged when either is
 * replaced.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using NAudio.Wave;

namespace RC600_Editor.Classes;


public class WavStudio : INotifyPropertyChanged
{

    private WavStudioSession _session;

    public WavStudioSession Session
    {
        get => _session;
        set
        {
            _session = value;
            OnPropertyChanged();
        }
    }

    private WavDirectory _currentWavDirectory;

    public System.Exception LastException;

    public WavStudio()
    {
        // Code that reaches the session through the shared view model's WavStudio sees whichever
        // instance this property holds.
        Session = new WavStudioSession();
    }

    public WavDirectory CurrentWavDirectory
    {
        get => _currentWavDirectory;
        set
        {
            _currentWavDirectory = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnPropertyChanged([CallerMemberName] string name = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
