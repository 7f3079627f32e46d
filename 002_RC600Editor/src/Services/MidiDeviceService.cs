using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using NAudio.Midi;

namespace RC600_Editor.Services;

/// <summary>
/// Service for discovering and managing MIDI output devices with RC device filtering support
/// </summary>
public class MidiDeviceService : IMidiDeviceService
{
    /// <summary>
    /// Settings are keyed by these strings in a flat key=value file, so renaming one orphans values
    /// already saved under the old key.
    /// </summary>
    private const string PreferredDeviceKey = "PreferredMidiDevice";
    private const string RhythmDeviceKey = "RhythmMidiDevice";
    private static readonly string SettingsPath =
        Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "midi_settings.txt");

    /// <summary>
    /// Gets or sets whether to show only RC-505 and RC-600 devices. Default is true.
    /// </summary>
    public bool ShowOnlyRcDevices { get; set; } = true;

    /// <summary>
    /// Gets all available MIDI output devices, filtered by RC devices if enabled
    /// </summary>
    public List<MidiDeviceInfo> GetAvailableOutputDevices()
    {
        var devices = new List<MidiDeviceInfo>();

        // Always add Internal Player
        devices.Add(new MidiDeviceInfo
        {
            DeviceId = -999,
            Name = "Internal",
            Manufacturer = "RC600 Editor",
            IsRcDevice = false,
            IsAvailable = true,
            IsInternal = true,
            Capabilities = null
        });

#if MACCATALYST
        try
        {
            // Device ids are CoreMIDI destination indexes, so an id is only meaningful until
            // destinations are added or removed.
            var outDevices = CoreMidi.Midi.DestinationCount;

            // Add discovered MIDI destinations
            for (int i = 0; i < outDevices; i++)
            {
                try
                {
                    var endpoint = CoreMidi.MidiEndpoint.GetDestination(i);
                    var productName = endpoint.DisplayName?.Trim() ?? string.Empty;
                    // Blank or whitespace names are skipped because names are the identity used to
                    // persist and restore a choice.
                    if (string.IsNullOrWhiteSpace(productName)) continue;

                    var isRcDevice = IsRcDevice(productName);

                    // On iOS, CoreMIDI usually exposes no hardware for the simulator
                    // and the USB device may generate transient zero-name entries.
                    // Don't filter by Manufacturer since iOS reports it as empty.
                    var isAvailable = true;

                    var deviceInfo = new MidiDeviceInfo
                    {
                        DeviceId = i,
                        Name = productName,
                        Manufacturer = string.Empty,
                        IsRcDevice = isRcDevice,
                        IsAvailable = isAvailable,
                        IsInternal = false,
                        Capabilities = endpoint
                    };

                    if (isRcDevice)
                    {
                        // Inserting at index 1 keeps RC devices just after Internal while
                        // scanning; the final sort decides the returned order anyway.
                        devices.Insert(1, deviceInfo); // Put RC devices right after Internal
                    }
                    else
                    {
                        devices.Add(deviceInfo);
                    }
                }
                catch (Exception)
                {
                    // Skip device if there's an error
                }
            }
        }
        catch (Exception)
        {
            // Fall back to a simpler scan of at most ten destinations
            try
            {
                // This second scan stops at ten destinations and names a null display name "MIDI
                // Device {i}" instead of skipping it, so it can return entries the main scan would
                // drop.
                var fallbackCount = CoreMidi.Midi.DestinationCount;
                if (fallbackCount > 0)
                {
                    for (int i = 0; i < fallbackCount && i < 10; i++)
                    {
                        try
                        {
                            var endpoint = CoreMidi.MidiEndpoint.GetDestination(i);
                            var name = endpoint.DisplayName?.Trim() ?? $"MIDI Device {i}";
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                devices.Add(new MidiDeviceInfo
                                {
                                    DeviceId = i,
                                    Name = name,
                                    Manufacturer = string.Empty,
                                    IsRcDevice = IsRcDevice(name),
                                    IsAvailable = true,
                                    IsInternal = false,
                                    Capabilities = endpoint
                                });
                            }
                        }
                        catch (Exception)
                        {
                            // Skip device if there's an error
                        }
                    }
                }
            }
            catch (Exception)
            {
                // If there's any error, at least return internal player
            }
        }
#endif

        // Filter to show only RC devices if enabled
        if (ShowOnlyRcDevices)
        {
            // Internal survives the filter, so the list is never empty and callers always get at
            // least one entry.
            devices = devices.Where(d => d.IsRcDevice || d.IsInternal).ToList();
        }

        // Sort with internal first, then RC devices, then others by name
        var sortedDevices = devices
            .OrderByDescending(d => d.IsInternal)
            .ThenByDescending(d => d.IsRcDevice)
            .ThenBy(d => d.Name)
            .ToList();

        // Order is Internal, then RC devices, then the rest, each group by name; with two
        // destinations "B" and "A-RC-600" the result is Internal, A-RC-600, B.
        return sortedDevices;
    }

    /// <summary>
    /// Tests if a MIDI device is actually available by trying to open it
    /// </summary>
    private static bool TestDeviceAvailability(int deviceId, string deviceName)
    {
        // Any failure to open the device reports false; the exception type only changes the local
        // error text.
        try
        {
            // First try to open and close the device to verify availability
            if (deviceId >= 0 && deviceId < MidiOut.NumberOfDevices)
            {
                MidiOut? testOut = null;
                try
                {
                    testOut = new MidiOut(deviceId);
                    // If we can open it, it's available (we don't keep it open)
                    return true;
                }
                finally
                {
                    // Disposal errors are swallowed so that a successful open still returns true.
                    try { testOut?.Dispose(); } catch { }
                }
            }
            return false;
        }
        catch (NAudio.MmException mmEx)
        {
            // MmException from NAudio can indicate device not available/in use
            var error = mmEx.Result switch
            {
                NAudio.MmResult.AlreadyAllocated => "in use",
                NAudio.MmResult.BadDeviceId => "invalid device ID",
                NAudio.MmResult.NoDriver => "no driver",
                NAudio.MmResult.UnspecifiedError => "device error",
                _ => $"error ({mmEx.Result})"
            };
            return false;
        }
        catch (Win32Exception)
        {
            // Win32Exception typically indicates "device not connected" or similar
            return false;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // COM exceptions also indicate device issues
            return false;
        }
        catch (Exception)
        {
            // Any other exception means we can't test
            return false;
        }
    }

    /// <summary>
    /// Gets the user's preferred MIDI output device
    /// </summary>
    public MidiDeviceInfo? GetPreferredDevice()
    {
        var devices = GetAvailableOutputDevices();
        // The list always holds Internal, so this check only matters if that entry is ever
        // removed.
        if (!devices.Any()) return null;

        var savedDeviceName = GetSetting(PreferredDeviceKey);
        
        // Try to find saved device first
        if (!string.IsNullOrEmpty(savedDeviceName))
        {
            // Matching is by name only, ignoring case; with two devices of the same name the first
            // in sorted order wins.
            var savedDevice = devices.FirstOrDefault(d => d.Name.Equals(savedDeviceName, StringComparison.OrdinalIgnoreCase));
            if (savedDevice != null) return savedDevice;
        }

        // Default to first RC device, then first device
        var rcDevice = devices.FirstOrDefault(d => d.IsRcDevice);
        // With no saved match this prefers an RC device, else the first entry, which is Internal.
        return rcDevice ?? devices.FirstOrDefault();
    }

    /// <summary>
    /// Sets the user's preferred MIDI output device
    /// </summary>
    public void SetPreferredDevice(MidiDeviceInfo device)
    {
        SetSetting(PreferredDeviceKey, device.Name);
    }

    /// <summary>
    /// Gets the MIDI device assigned to receive rhythm clock pulses (MIDI Clock source).
    /// </summary>
    public MidiDeviceInfo? GetSelectedRhythmDevice()
    {
        var devices = GetAvailableOutputDevices();
        if (!devices.Any()) return null;

        var savedDeviceName = GetSetting(RhythmDeviceKey);
        
        if (!string.IsNullOrEmpty(savedDeviceName))
        {
            // Check if this is a device ID reference
            string deviceName;
            int? deviceId = null;
            
            // The rhythm setting is stored as "Name|Id"; a value without '|' is read as a bare
            // name.
            if (savedDeviceName.Contains('|'))
            {
                var parts = savedDeviceName.Split('|', 2);
                deviceName = parts[0];
                // Split with a limit of 2 keeps any later '|' inside the id part, which then fails
                // to parse and leaves only the name match.
                if (parts.Length > 1 && int.TryParse(parts[1], out int id))
                {
                    deviceId = id;
                }
            }
            else
            {
                deviceName = savedDeviceName;
            }
            
            // Don't return empty device name if no device was selected
            if (string.IsNullOrEmpty(deviceName))
            {
                // An empty name before '|' returns null here rather than falling back to the
                // preferred device.
                return null;
            }
            
            // Try to find the exact same device
            MidiDeviceInfo? savedDevice = null;
            if (deviceId.HasValue)
            {
                // Name plus id picks the same port among same-named devices while indexes are
                // unchanged; if the index moved, the name match below still applies.
                savedDevice = devices.FirstOrDefault(d => d.Name.Equals(deviceName, StringComparison.OrdinalIgnoreCase) && d.DeviceId == deviceId.Value);
            }
            
            // Fallback to name match
            if (savedDevice == null)
            {
                savedDevice = devices.FirstOrDefault(d => d.Name.Equals(deviceName, StringComparison.OrdinalIgnoreCase));
            }
            
            if (savedDevice != null) return savedDevice;
        }

        // Fallback to preferred device
        return GetPreferredDevice();
    }

    /// <summary>
    /// Sets the MIDI device that will receive rhythm clock pulses (MIDI Clock source)
    /// </summary>
    public void SetSelectedRhythmDevice(MidiDeviceInfo device)
    {
        // Save both name and device ID for reliable identification
        var deviceId = $"{device.Name}|{device.DeviceId}";
        // A device name containing '|' would be split at that '|' when read back, so it would not
        // match by name.
        SetSetting(RhythmDeviceKey, deviceId);
    }

    #region Private Helper Methods

    private static bool IsRcDevice(string productName)
    {
        if (string.IsNullOrWhiteSpace(productName)) return false;
        
        // Upper-casing makes the matching case-insensitive; "RC-505" already covers "RC-505MK2",
        // so any RC-505 or RC-600 name qualifies.
        var normalizedProduct = productName.ToUpperInvariant();
        
        // Check for RC-505mk2 and RC-600 device names (case insensitive)
        return normalizedProduct.Contains("RC-505MK2".ToUpperInvariant()) ||
               normalizedProduct.Contains("RC-600".ToUpperInvariant()) ||
               normalizedProduct.Contains("RC-505") ||
               normalizedProduct.Contains("RC-600");
    }

    private static string GetSetting(string key)
    {
        try
        {
            if (!File.Exists(SettingsPath)) return string.Empty;
            
            var lines = File.ReadAllLines(SettingsPath);
            // Only lines starting with the exact key followed by '=' match, and the first one
            // wins.
            var settingLine = lines.FirstOrDefault(l => l.StartsWith(key + "="));
            // Returns everything after "key=", so values may themselves contain '='.
            return settingLine?[(key.Length + 1)..] ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void SetSetting(string key, string value)
    {
        try
        {
            // Reading and rewriting the whole file keeps the other keys; lines without '=' are
            // dropped on rewrite.
            var settings = new Dictionary<string, string>();
            
            // Load existing settings
            if (File.Exists(SettingsPath))
            {
                var lines = File.ReadAllLines(SettingsPath);
                foreach (var line in lines)
                {
                    if (line.Contains('='))
                    {
                        var parts = line.Split('=', 2);
                        if (parts.Length == 2) settings[parts[0]] = parts[1];
                    }
                }
            }
            
            // Update setting
            settings[key] = value;
            
            // Save back to file
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var newLines = settings.Select(kvp => $"{kvp.Key}={kvp.Value}").ToArray();
            // A failed write is ignored, so the setting silently keeps its previous value.
            File.WriteAllLines(SettingsPath, newLines);
        }
        catch (Exception)
        {
            // Ignore persistence errors
        }
    }

    #endregion
}
