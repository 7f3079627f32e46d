using RC600_Editor.Classes;

namespace RC600_Editor.ViewModels;

/// <summary>
/// The routing of a memory: its sections whose name starts with "Routing" (Routing:Track,
/// Routing:Input/Rhythm), as the file built them.
/// </summary>
public class RouteMapViewModel(RcFile rcFile)
{
    public RcFile RcFile { get; } = rcFile;

    public List<RcValueSection> Sections { get; } = rcFile.SectionGroups.SelectMany(g => g.Sections)
        .Where(s => s.SectionName?.StartsWith("Routing", StringComparison.Ordinal) == true).ToList();
}
