namespace RC600_Editor.RCDrummer.Classes;

/// <summary>
/// Instrument families of the drum map; DrumCategoryHelper sorts and colours rows by them.
/// </summary>
public enum DrumCategory
{
    BassDrum,
    Snare,
    Clap,
    HiHat,
    Tom,
    Cymbal,
    Latin,
    Metronome,
    Misc
}
