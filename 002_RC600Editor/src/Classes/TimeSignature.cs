namespace RC600_Editor.Classes;

/// <summary>
/// A time signature such as 7/8: beats in the bar over the note value of one beat.
/// </summary>
public class TimeSignature(int numerator, int denominator)
{
    public int Numerator { get; } = numerator;

    public int Denominator { get; } = denominator;
}
