using System.Collections.ObjectModel;
using RC600_Editor.Classes;

namespace RC600_Editor.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// The set lists, numbered from 1 as their Preferences keys (setlist{n}_*) are.
    /// </summary>
    public ObservableCollection<RcSetList> SetLists { get; } = [new RcSetList(1), new RcSetList(2)];

    /// <summary>
    /// Loads each set list's settings from Preferences; setting its location fetches its entries.
    /// </summary>
    public async Task InitializeSetListsAsync()
    {
        foreach (var setList in SetLists)
            await setList.InitializeAsync();
        UpdateSetListConnectedDrive(ConnectedDrive?.RootFolderPath);
    }

    /// <summary>
    /// Marks the set list whose folder is the connected drive's.
    /// </summary>
    public void UpdateSetListConnectedDrive(string? locationPath)
    {
        foreach (var setList in SetLists)
            setList.IsConnectedDrive = SamePath(setList.Location, locationPath);
    }

    public bool SetListAlreadyConnected(string location) => SetLists.Any(s => SamePath(s.Location, location));

    private static bool SamePath(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) &&
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
}
