using System.Globalization;

namespace RC600_Editor.Classes;

/// <summary>
/// Turns a tint colour into a solid brush, so a colour value can fill a Background.
/// </summary>
public class TintColourToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Color colour ? new SolidColorBrush(colour) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value as SolidColorBrush)?.Color;
}
