// Stand-in for the folder picker of the CommunityToolkit.Maui package (not served here), written
// from the app's callers. The platform answers it: the host installs its picker with SetDefault;
// until then every pick fails.
namespace CommunityToolkit.Maui.Storage;

public interface IFolderPicker
{
    Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default);
}

public static class FolderPicker
{
    static IFolderPicker? _default;

    public static IFolderPicker Default => _default ??= new NoFolderPicker();

    public static void SetDefault(IFolderPicker picker) => _default = picker;

    sealed class NoFolderPicker : IFolderPicker
    {
        public Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new FolderPickerResult(null, new NotSupportedException("No folder picker is installed on this platform.")));
    }
}

/// <summary>The picked folder, or null with the reason it failed or was cancelled.</summary>
public record FolderPickerResult(Folder? Folder, Exception? Exception);

public record Folder(string Path, string Name);
