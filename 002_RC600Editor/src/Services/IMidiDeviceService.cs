/*
 * Lists MIDI outputs, optionally only RC devices, and keeps a preferred device and a separate
 * rhythm device.
 */
namespace RC600_Editor.Services;

public interface IMidiDeviceService
{
    bool ShowOnlyRcDevices { get; set; }
    List<MidiDeviceInfo> GetAvailableOutputDevices();
    MidiDeviceInfo? GetPreferredDevice();
    void SetPreferredDevice(MidiDeviceInfo device);
    MidiDeviceInfo? GetSelectedRhythmDevice();
    void SetSelectedRhythmDevice(MidiDeviceInfo device);
}
