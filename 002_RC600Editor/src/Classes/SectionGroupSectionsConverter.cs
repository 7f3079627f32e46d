using System.Globalization;

namespace RC600_Editor.Classes;

/// <summary>
/// Gives the sections of the section group the parameter names, from a file's SectionGroups, so a
/// view bound through it follows the file when the file rebuilds its tree.
/// </summary>
public class SectionGroupSectionsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value as IEnumerable<RcValueSectionGroup>)?.FirstOrDefault(g => g.Name == parameter as string)?.Sections;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
