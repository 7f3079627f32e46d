using System.Windows.Input;
using AudioOutput;
using Microsoft.Maui.Controls;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RC600_Editor.Classes;

/// <summary>
/// Playback of the WAV file through the sound output.
/// </summary>
public partial class WavFile
{
    private int _playLevel = 100;
    private double _playVolume = 100;
    private Command _actionCommand;
    private WaveFileReader _reader;
    private VolumeSampleProvider _volume;
    private AudioOutputDevice _output;
    private string _openedLocation;

    /// <summary>
    /// The track's play level (0 to 200, 100 plays the file as it is); it sets PlayVolume.
    /// </summary>
    public int PlayLevel
    {
        get => _playLevel;
        set
        {
            _playLevel = value;
            PlayVolume = value;
        }
    }

    /// <summary>
    /// The level the file is played at (100 as it is) when UseTrackPlayLevels is set.
    /// </summary>
    public double PlayVolume
    {
        get => _playVolume;
        set
        {
            _playVolume = value;
            if (_volume != null) _volume.Volume = Volume;
        }
    }

    public bool UseTrackPlayLevels { get; set; }

    private float Volume => UseTrackPlayLevels ? (float)(PlayVolume / 100) : 1f;

    public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;

    /// <summary>
    /// Plays the file, or stops it while it plays.
    /// </summary>
    public ICommand ActionCommand => _actionCommand ??= new Command(async () =>
    {
        if (IsPlaying)
            StopAudio();
        else
            await PlayAudio();
    }, () => Exists);

    public async Task PlayAudio()
    {
        await PrepareForSyncPlayback();
        StartSyncPlayback();
    }

    /// <summary>
    /// Opens the file and readies the output at its start, so that StartSyncPlayback starts at once.
    /// </summary>
    public Task PrepareForSyncPlayback()
    {
        StopAudio();
        if (!Exists || string.IsNullOrEmpty(FileLocation))
            return Task.CompletedTask;
        if (_openedLocation != FileLocation)
            Disconnect();
        if (_output == null)
        {
            _reader = new WaveFileReader(FileLocation);
            _volume = new VolumeSampleProvider(_reader.ToSampleProvider());
            _output = new AudioOutputDevice();
            _output.Init(_volume.ToWaveProvider());
            _output.PlaybackStopped += (_, _) => Rewind();
            _openedLocation = FileLocation;
        }
        _volume.Volume = Volume;
        return Task.CompletedTask;
    }

    public void StartSyncPlayback() => _output?.Play();

    /// <summary>
    /// Stops playing; the next play starts from the beginning.
    /// </summary>
    public void StopAudio()
    {
        _output?.Stop();
        Rewind();
    }

    /// <summary>
    /// Stops playing and lets go of the file and the output.
    /// </summary>
    public void Disconnect()
    {
        _output?.Dispose();
        _reader?.Dispose();
        _output = null;
        _reader = null;
        _volume = null;
        _openedLocation = null;
    }

    private void Rewind()
    {
        if (_reader != null) _reader.Position = 0;
    }
}
