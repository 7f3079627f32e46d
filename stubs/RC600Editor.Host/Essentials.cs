// Stand-in for the platform MAUI runs on: what a platform gives the app's Essentials calls
// (preferences, secure storage, folders, file and folder pickers, clipboard, app and device info, the screen, launcher).
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using CommunityToolkit.Maui.Storage;

namespace RC600Editor.Host;

/// <summary>A string map kept in a JSON file; backs Preferences and SecureStorage.</summary>
class JsonStore(string path)
{
    readonly Dictionary<string, string> values = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];

    public string? Get(string key) { lock (values) return values.GetValueOrDefault(key); }
    public void Set(string key, string? value) => Change(() => { if (value is null) values.Remove(key); else values[key] = value; });
    public bool Remove(string key) { bool found = false; Change(() => found = values.Remove(key)); return found; }
    public void RemoveWhere(Func<string, bool> match) => Change(() => { foreach (var k in values.Keys.Where(match).ToList()) values.Remove(k); });

    void Change(Action change)
    {
        lock (values)
        {
            change();
            File.WriteAllText(path, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

class HostPreferences(JsonStore store) : IPreferences
{
    static string Key(string key, string? shared) => shared is null ? key : shared + "/" + key;
    public bool ContainsKey(string key, string? sharedName = null) => store.Get(Key(key, sharedName)) is not null;
    public void Remove(string key, string? sharedName = null) => store.Remove(Key(key, sharedName));
    public void Clear(string? sharedName = null) => store.RemoveWhere(k => sharedName is null ? !k.Contains('/') : k.StartsWith(sharedName + "/"));

    /// <summary>
    /// Any type is stored here as text, unlike MAUI, which throws NotSupportedException for types
    /// Preferences does not support.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null) => store.Set(Key(key, sharedName), value switch
    {
        null => null,
        DateTime d => d.ToString("O"),
        DateTimeOffset d => d.ToString("O"),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    });

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        if (store.Get(Key(key, sharedName)) is not { } s) return defaultValue;
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            return (T)(type == typeof(DateTime) ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(s, CultureInfo.InvariantCulture)
                : Convert.ChangeType(s, type, CultureInfo.InvariantCulture));
        }
        catch (FormatException) { return defaultValue; }
    }
}

/// <summary>Kept in memory only: a platform's secure store is not a file that anything outside the app can read or write.</summary>
class HostSecureStorage : ISecureStorage
{
    readonly Dictionary<string, string> values = [];
    public Task<string?> GetAsync(string key) { lock (values) return Task.FromResult(values.GetValueOrDefault(key)); }
    public Task SetAsync(string key, string value) { lock (values) values[key] = value; return Task.CompletedTask; }
    public bool Remove(string key) { lock (values) return values.Remove(key); }
    public void RemoveAll() { lock (values) values.Clear(); }
}

class HostFileSystem(string home) : IFileSystem
{
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(home, "AppData")).FullName;
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(home, "Cache")).FullName;
    // The app's package files are the files beside the program.
    static string PackageFile(string name) => Path.Combine(AppContext.BaseDirectory, name);
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(PackageFile(filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackageFile(filename)));
}

/// <summary>The file and folder pickers: a pick waits until the user answers with `pick PATH` (or `pick` to cancel).</summary>
class HostPickers : IFilePicker, IFolderPicker
{
    TaskCompletionSource<string?>? waiting;
    public string? Waiting { get; private set; }

    public bool Answer(string? path)
    {
        var w = Interlocked.Exchange(ref waiting, null);
        Waiting = null;
        return w?.TrySetResult(string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path.Trim())) == true;
    }

    Task<string?> Wait(string what, CancellationToken ct = default)
    {
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Exchange(ref waiting, tcs)?.TrySetResult(null);
        Waiting = what;
        ct.Register(() => { if (Interlocked.CompareExchange(ref waiting, null, tcs) == tcs) Waiting = null; tcs.TrySetCanceled(); });
        return tcs.Task;
    }

    public async Task<FileResult?> PickAsync(PickOptions? options = null) =>
        await Wait("file picker" + (options?.PickerTitle is { } t ? $" \"{t}\"" : "")) is { } path ? new FileResult(path) : null;

    /// <summary>
    /// At most one file comes back, unlike MAUI, which lets the user pick several.
    /// </summary>
    public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
        await PickAsync(options) is { } file ? [file] : null;

    public async Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default)
    {
        var path = await Wait("folder picker", cancellationToken);
        return path is null ? new FolderPickerResult(null, new OperationCanceledException("The folder pick was cancelled."))
            : new FolderPickerResult(new Folder(path, Path.GetFileName(path.TrimEnd('/', '\\'))), null);
    }
}

class HostClipboard : IClipboard
{
    /// <summary>
    /// The text lives only in this object, unlike MAUI, whose clipboard is the system's and is
    /// shared with other apps.
    /// </summary>
    string? text;
    public bool HasText => !string.IsNullOrEmpty(text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task<string?> GetTextAsync() => Task.FromResult(text);
    public Task SetTextAsync(string? value)
    {
        text = value;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}

/// <summary>Opens nothing: records what the app asked to open, and the host shows it.</summary>
class HostLauncher(Action<string> opened) : ILauncher
{
    /// <summary>
    /// Any URI counts as openable here, unlike MAUI, which asks the platform whether some app can
    /// handle it.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { opened(uri.ToString()); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { opened(request.File?.FullPath ?? ""); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

class HostAppInfo(Assembly app) : IAppInfo
{
    public string PackageName => app.GetName().Name ?? "";
    public string Name => app.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? PackageName;
    public Version Version => app.GetName().Version ?? new Version(1, 0);
    public string VersionString => Version.ToString(3);
    public string BuildString => Version.Revision.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The theme is always light here, where MAUI reports the system's current theme.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    /// <summary>
    /// Does nothing, unlike MAUI, which opens the app's page in the system settings.
    /// </summary>
    public void ShowSettingsUI() { }
}

class HostDeviceInfo : IDeviceInfo
{
    public string Model => "RC600Editor.Host";
    public string Manufacturer => "";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.VersionString;
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform { get; } = DevicePlatform.Create(OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux");
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

/// <summary>A 1280x800 screen at density 1.</summary>
class HostDeviceDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo { get; } = new(1280, 800, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
    /// <summary>
    /// Handlers are dropped and never called, unlike MAUI, which raises this event when the display
    /// changes, such as on rotation.
    /// </summary>
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}
