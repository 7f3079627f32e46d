// Stand-in for the sound output device: it "plays" by pulling the provider's samples through at
// their real rate, with no sound, so that playing, position, end of file and stop behave as they
// would on a sound card.
using System.Diagnostics;
using NAudio.Wave;

namespace AudioOutput;

public sealed class AudioOutputDevice : IWavePlayer, IWavePosition
{
    private static readonly List<AudioOutputDevice> _open = [];
    private readonly object _sync = new();
    private IWaveProvider? _source;
    private Thread? _thread;
    private volatile PlaybackState _state = PlaybackState.Stopped;
    private long _bytesPlayed;

    /// <summary>
    /// The devices initialised and not yet disposed, as the sound system sees them.
    /// </summary>
    public static IReadOnlyList<AudioOutputDevice> Open
    {
        get { lock (_open) return _open.ToArray(); }
    }

    public float Volume { get; set; } = 1f;

    public PlaybackState PlaybackState => _state;

    public WaveFormat OutputWaveFormat => _source?.WaveFormat ?? new WaveFormat();

    /// <summary>
    /// Time played since the last start from stopped.
    /// </summary>
    public TimeSpan Position => TimeSpan.FromSeconds((double)GetPosition() / OutputWaveFormat.AverageBytesPerSecond);

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider)
    {
        if (_state != PlaybackState.Stopped)
            throw new InvalidOperationException("Can't re-initialize during playback");
        _source = waveProvider;
        lock (_open)
            if (!_open.Contains(this)) _open.Add(this);
    }

    public void Play()
    {
        if (_source == null)
            throw new InvalidOperationException("Must call Init first");
        lock (_sync)
        {
            if (_state == PlaybackState.Playing) return;
            if (_state == PlaybackState.Stopped)
                Interlocked.Exchange(ref _bytesPlayed, 0);
            _state = PlaybackState.Playing;
            if (_thread == null)
            {
                _thread = new Thread(Run) { IsBackground = true, Name = "AudioOutputDevice" };
                _thread.Start();
            }
        }
    }

    public void Pause()
    {
        lock (_sync)
            if (_state == PlaybackState.Playing) _state = PlaybackState.Paused;
    }

    public void Stop()
    {
        Thread? thread;
        lock (_sync)
        {
            _state = PlaybackState.Stopped;
            thread = _thread;
        }
        if (thread != null && thread != Thread.CurrentThread)
            thread.Join();
    }

    public long GetPosition() => Interlocked.Read(ref _bytesPlayed);

    private void Run()
    {
        Exception? error = null;
        var format = _source!.WaveFormat;
        var buffer = new byte[format.ConvertLatencyToByteSize(10)];
        var clock = Stopwatch.StartNew();
        long segmentBytes = 0;
        try
        {
            while (true)
            {
                // The thread ends under the lock Play takes: a Play after this starts a new thread,
                // a Play before it (after a Stop) keeps this one going.
                lock (_sync)
                    if (_state == PlaybackState.Stopped) { _thread = null; break; }
                if (_state == PlaybackState.Paused)
                {
                    Thread.Sleep(5);
                    clock.Restart();
                    segmentBytes = 0;
                    continue;
                }
                var read = _source.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    lock (_sync) { _state = PlaybackState.Stopped; _thread = null; }
                    break;
                }
                segmentBytes += read;
                Interlocked.Add(ref _bytesPlayed, read);
                // Wait until the samples handed over have had their time at the source's rate.
                var ahead = segmentBytes * 1000.0 / format.AverageBytesPerSecond - clock.Elapsed.TotalMilliseconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromMilliseconds(ahead));
            }
        }
        catch (Exception ex)
        {
            error = ex;
            lock (_sync) { _state = PlaybackState.Stopped; _thread = null; }
        }
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Dispose()
    {
        Stop();
        lock (_open) _open.Remove(this);
    }
}
