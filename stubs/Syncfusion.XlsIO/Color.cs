// Stand-in for the colour type of the Syncfusion.Drawing package, with the named colours the
// app's DocumentGenerator uses.
namespace Syncfusion.Drawing;

public readonly record struct Color(byte A, byte R, byte G, byte B)
{
    public static Color DarkRed => new(255, 0x8B, 0x00, 0x00);
    public static Color IndianRed => new(255, 0xCD, 0x5C, 0x5C);
    public static Color LightGoldenrodYellow => new(255, 0xFA, 0xFA, 0xD2);
}
