// Stand-in for the MIDI output device: it takes the short MIDI messages sent to it and keeps
// what it received, with the time each arrived, so the rhythm player's output can be read back.
using System.Diagnostics;

namespace RC600Editor.MidiOutput;

/// <summary>
/// One received message: the time since the device was first opened, and the packed short message
/// (status | data1 &lt;&lt; 8 | data2 &lt;&lt; 16) as a MIDI out port takes it.
/// </summary>
public readonly record struct MidiMessageReceived(TimeSpan Time, int Message)
{
    public int Status => Message & 0xF0;
    public int Data1 => (Message >> 8) & 0x7F;
    public int Data2 => (Message >> 16) & 0x7F;
}

public sealed class MidiOutputDevice
{
    private static readonly Dictionary<int, MidiOutputDevice> _ports = [];
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<MidiMessageReceived> _received = [];

    private MidiOutputDevice(int deviceId) => DeviceId = deviceId;

    public int DeviceId { get; }

    /// <summary>
    /// Opens the port with this id; a port is one device, so opening it again gives the same one.
    /// </summary>
    public static MidiOutputDevice Open(int deviceId)
    {
        lock (_ports)
        {
            if (!_ports.TryGetValue(deviceId, out var port))
                _ports[deviceId] = port = new MidiOutputDevice(deviceId);
            return port;
        }
    }

    public void Send(int message)
    {
        lock (_received) _received.Add(new MidiMessageReceived(_clock.Elapsed, message));
    }

    /// <summary>A copy of what the device has received so far, in arrival order.</summary>
    public IReadOnlyList<MidiMessageReceived> Received
    {
        get { lock (_received) return _received.ToList(); }
    }
}
