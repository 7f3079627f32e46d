namespace RC600_Editor.RCDrummer.Classes;

/// <summary>
/// How a meter subdivides, as TimeSignatureHelper judges it.
/// </summary>
public enum RhythmFeel
{
    Straight,
    Triplet,
    OddStraight,
    Hybrid
}
