namespace RC600_Editor.Classes;

/// <summary>
/// A run of the studio grid's slots played as one: the clip placed in its first slot (or silence)
/// over the length of all its slots, with the slots' start and end levels as its volume curve.
/// </summary>
public class WavPart
{
    public PaletteItem? PaletteItem { get; private init; }

    /// <summary>
    /// Length in sample frames at 44.1 kHz.
    /// </summary>
    public long Samples { get; private set; }

    /// <summary>
    /// Levels (1 = as recorded) at times from the part's start, a start and an end point per slot.
    /// </summary>
    public List<WavVolumePoint> VolumePoints { get; } = [];

    /// <summary>
    /// A slot holding a clip, or the first slot, starts a new part; any other slot lengthens the
    /// previous one.
    /// </summary>
    public static WavPart EvaluateSlot(WavPart? previous, WavSlot slot)
    {
        var part = previous == null || slot.HasPaletteItem ? new WavPart { PaletteItem = slot.PaletteItem } : previous;
        part.VolumePoints.Add(new WavVolumePoint(part.Samples / 44100f, slot.PlayLevelStart / 100f));
        part.Samples += slot.SlotSamples;
        part.VolumePoints.Add(new WavVolumePoint(part.Samples / 44100f, slot.PlayLevelEnd / 100f));
        return part;
    }
}
