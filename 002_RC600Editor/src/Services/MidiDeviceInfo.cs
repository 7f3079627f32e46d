namespace RC600_Editor.Services;

/// <summary>
/// Represents information about a MIDI device
/// </summary>
public class MidiDeviceInfo
{
    /// <summary>
    /// Device name as reported by the OS
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Device manufacturer
    /// </summary>
    public string Manufacturer { get; set; } = string.Empty;

    /// <summary>
    /// Device identifier used internally
    /// </summary>
    public int DeviceId { get; set; }

    /// <summary>
    /// Whether device is currently available
    /// </summary>
    public bool IsAvailable { get; set; } = true;

    /// <summary>
    /// Whether this is an internal device (vs external)
    /// </summary>
    public bool IsInternal { get; set; } = false;

    /// <summary>
    /// Whether this is a Roland RC device
    /// </summary>
    public bool IsRcDevice { get; set; }

    /// <summary>
    /// Device capabilities
    /// </summary>
    public object? Capabilities { get; set; }

    /// <summary>
    /// Display name for UI
    /// </summary>
    public string DisplayName => Name;

    /// <summary>
    /// ToString override for ComboBox display
    /// </summary>
    public override string ToString() => DisplayName;

    /// <summary>
    /// Equality comparison
    /// </summary>
    public override bool Equals(object? obj)
    {
        // DeviceId and Name are both compared, and GetHashCode below combines the same two fields
        // so hashed collections stay consistent; the other fields do not affect equality.
        if (obj is not MidiDeviceInfo other) return false;
        return DeviceId == other.DeviceId && Name == other.Name;
    }

    /// <summary>
    /// Hash code for dictionary/hash set operations
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(DeviceId, Name);
}
