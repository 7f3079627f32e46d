/*
 * Implements IMidiDeviceService with no devices: the device list is empty, lookups return null and
 * setters ignore their argument, so only ShowOnlyRcDevices keeps a value (default true).
 */
namespace RC600_Editor.Services;

using System.Collections.Generic;
using NAudio.Midi;

public class WindowsMidiDeviceService : IMidiDeviceService
{
    public bool ShowOnlyRcDevices { get; set; } = true;

    public List<MidiDeviceInfo> GetAvailableOutputDevices() => new List<MidiDeviceInfo>();
    
    public MidiDeviceInfo GetPreferredDevice() => null;
    public void SetPreferredDevice(MidiDeviceInfo device) { }
    public MidiDeviceInfo GetSelectedRhythmDevice() => null;
    public void SetSelectedRhythmDevice(MidiDeviceInfo device) { }
}
