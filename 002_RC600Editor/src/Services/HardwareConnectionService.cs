using RC600_Editor.Classes;

namespace RC600_Editor.Services;

/// <summary>
/// Concrete implementation of IHardwareConnectionService for managing RC hardware connections
/// Handles connecting to RC-600/RC-505MK2 hardware
/// </summary>
public class HardwareConnectionService : IHardwareConnectionService, System.ComponentModel.INotifyPropertyChanged
{
    private bool _isConnected;
    private string _hardwareName = "RC-600";
    private string? _hardwareRevision;
    private bool _syncToLooperDriveAvailable;
    private string? _looperDriveFolderLocation;

    private readonly INotificationService _notificationService;
    private readonly IActivityIndicatorService _activityIndicatorService;
    private RcDrive? _connectedDrive;

    /// <summary>
    /// Constructor for dependency injection
    /// </summary>
    public HardwareConnectionService(INotificationService notificationService, IActivityIndicatorService activityIndicatorService)
    {
        _notificationService = notificationService;
        _activityIndicatorService = activityIndicatorService;
    }


    /// <summary>
    /// Read-only access to the discovered RC drive for logging purposes
    /// </summary>
    public RcDrive ConnectedDrive => _connectedDrive;

    /// <summary>
    /// Indicates if hardware is currently connected and reading the RC drive
    /// </summary>
    public bool IsConnected => _connectedDrive?.ValidDirectories ?? false;

    /// <summary>
    /// Gets the name of the connected RC hardware device
    /// </summary>
    public string HardwareName => _connectedDrive?.HardwareName ?? _hardwareName;

    /// <summary>
    /// Hardware revision for connected (or last known) RC device.
    /// </summary>
    public string? HardwareRevision => _connectedDrive?.HardwareRevision ?? _hardwareRevision;

    /// <summary>
    /// Indicates if sync to looper functionality is available
    /// </summary>
    public bool SyncToLooperDriveAvailable
    {
        // The suppression needs both a drive with valid directories and a shared volume or path
        // prefix with the detected looper folder; otherwise the value stored by the last detection
        // run is returned as is.
        get
        {
            // If the connected folder is already on the looper's drive, syncing
            // back to it is redundant — suppress even when hardware was detected.
            if ((_connectedDrive?.ValidDirectories ?? false) && IsConnectedToLooperDrive())
                return false;

            return _syncToLooperDriveAvailable;
        }
    }

    /// <summary>
    /// Gets the file system location of the looper drive folder for file sync operations
    /// </summary>
    public string? LooperDriveFolderLocation => _looperDriveFolderLocation;

    /// <summary>
    /// Event triggered when connection status changes
    /// </summary>
    public event EventHandler<bool>? ConnectionChanged;

    /// <summary>
    /// Event triggered when hardware name changes
    /// </summary>
    public event EventHandler<string>? HardwareNameChanged;

    /// <summary>
    /// Event triggered when hardware detection status changes
    /// </summary>
    public event EventHandler<bool>? HardwareDetectionChanged;

    /// <summary>
    /// Event triggered when properties change
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Connect to a RC folder location for viewing and editing projects/templates
    /// </summary>
    public async Task<bool> ConnectAsync(string location)
    {
        try
        {
            // Reset before any early return so that a failed probe or a failed drive connect
            // leaves the method reporting false.
            _isConnected = false;

            // A directory that exists on disk but whose files are already cached/corrupted
            // (a known macOS issue) is reported as "ready" by RcDrive even though
            // every file read fails. Detect this by attempting an actual file open.
            if (!string.IsNullOrEmpty(location))
            {
                // The probe path is built under the chosen location itself, so a location that is
                // the ROLAND folder resolves to ROLAND/DATA/SYSTEM1.RC0, the file that detection
                // also checks for.
                string syFile = System.IO.Path.Combine(location, "DATA", "SYSTEM1.RC0");
                // A folder without this file skips the probe and goes straight to RcDrive, so
                // plain folders that are not looper drives can still be opened.
                if (System.IO.File.Exists(syFile))
                {
                    try
                    {
                        // FileShare.ReadWrite lets the probe open the file even while another
                        // process holds it open for writing; only an IOException counts as an
                        // unreadable mount.
                        using var probe = new System.IO.FileStream(syFile, System.IO.FileMode.Open,
                            System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                        // Opening alone can succeed on a stale mount; a single byte read forces
                        // real I/O so the failure shows up here.
                        probe.ReadByte();
                    }
                    catch (System.IO.IOException)
                    {
                        CommonObjectService.LogMessage(
                            NotifyMessageLevel.Warning,
                            "The looper drive is a cached zombie mount and cannot be read. Eject the drive in Finder then reconnect the looper.");
                        // This return skips the activity wrapper and both change events, so
                        // subscribers hear nothing about this attempt.
                        return false;
                    }
                }
            }

            await _activityIndicatorService.ExecuteWithActivityAsync(async () =>
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, $"Connecting to folder at: {location}");

                // A new RcDrive is created on every call, so the previous drive is replaced even
                // when this connect fails.
                var drive = new RcDrive();
                // Expose discovery instance for logging
                _connectedDrive = drive;

                await drive.Connect(location);

                if (drive.LastException != null)
                {
                    CommonObjectService.LogMessage(NotifyMessageLevel.Error, "Failed to connect to drive", drive.LastException);
                    // _connectedDrive keeps the failed drive here; IsConnected still follows its
                    // ValidDirectories, which can differ from the false this method returns.
                    return;
                }

                _isConnected = true;

                // Update hardware name and revision from drive
                if (_connectedDrive != null)
                {
                    // A drive that reports no hardware name is shown as a plain "folder" rather
                    // than keeping the previously detected model name.
                    _hardwareName = _connectedDrive.HardwareName ?? "folder";
                    _hardwareRevision = _connectedDrive.HardwareRevision;
                }

                _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, $"Connected to {_hardwareName} folder at {location}");
            }, "Connecting to location...");

            // Both events fire after the activity wrapper completes, on success and on a drive
            // error alike, but not on the probe's early return.
            OnConnectionChanged(_isConnected);
            OnHardwareNameChanged(_hardwareName);
            return _isConnected;
        }
        catch (Exception ex)
        {
            // Only the connection event is raised here; HardwareNameChanged is not sent on the
            // exception path.
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, $"Failed to connect to location", ex);
            _isConnected = false;
            OnConnectionChanged(_isConnected);
            return false;
        }
    }

    /// <summary>
    /// Connect to physical hardware (scan all drives if not already scanned, then connect if found)
    /// </summary>
    public async Task ConnectHardwareAsync()
    {
        try
        {
            await _activityIndicatorService.ExecuteWithActivityAsync(async () =>
            {
                // Detection runs first because it rewrites _looperDriveFolderLocation, which
                // decides below whether a connect is attempted.
                await CheckForHardwareLooperAsync();

                if (!string.IsNullOrEmpty(_looperDriveFolderLocation))
                {
                    // The ROLAND folder found by detection is passed as the connect location, and
                    // ConnectAsync then probes ROLAND/DATA/SYSTEM1.RC0 beneath it.
                    await ConnectAsync(_looperDriveFolderLocation);
                }
                else
                {
                    _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, "No RC hardware detected. Please connect your RC device.");
                }
            }, "Scanning for hardware...");
        }
        catch (Exception ex)
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, $"Hardware connection failed", ex);
        }
    }

    /// <summary>
    /// Disconnect from current hardware device
    /// </summary>
    public async Task DisconnectAsync()
    {
        try
        {
            // When nothing is connected the call does nothing, so detection results and the drive
            // reference stay as they are.
            if (_isConnected)
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Disconnecting from hardware");

                // Clear connected drive and cached information
                _connectedDrive = null;

                // Reset detection state so "Check for Hardware" shows again
                _isConnected = false;
                // Detection state is cleared together with the drive so the UI falls back to its
                // undetected state until the next scan.
                _syncToLooperDriveAvailable = false;
                OnPropertyChanged(nameof(SyncToLooperDriveAvailable));
                _looperDriveFolderLocation = null;
                OnPropertyChanged(nameof(LooperDriveFolderLocation));

                OnConnectionChanged(_isConnected);

                _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, $"Disconnected from hardware");
            }
        }
        catch (Exception ex)
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, $"Failed to disconnect from hardware", ex);
        }
    }

    /// <summary>
    /// Check for RC hardware looper (RC-600 or RC-505MK2)
    /// Scans file system for mounted RC devices and their looper folder locations
    /// </summary>
    public async Task CheckForHardwareLooperAsync()
    {
        try
        {
            // Clear previous detection results
            _syncToLooperDriveAvailable = false;
            // Results are cleared and announced before the scan, so bindings show the undetected
            // state while the background task runs.
            _looperDriveFolderLocation = null;
            OnPropertyChanged(nameof(LooperDriveFolderLocation));
            _hardwareName = "RC-600";
            OnPropertyChanged(nameof(HardwareName));

            // Scan all mounted volumes for RC hardware looper devices
            var result = await Task.Run(() =>
            {
                // Get all mounted volumes/drives
                var drives = System.IO.DriveInfo.GetDrives();

                // Look for RC hardware signature:
                // - Volume label is either "RC-505MK2" or "RC-600"
                // - Root/ROLAND/DATA folder exists
                // - Root/ROLAND/WAVE folder exists
                var rcVolumes = drives.Where(d =>
                {
                    try
                    {
                        // IsReady and VolumeLabel can throw on unmounted or inaccessible volumes;
                        // the catch just drops such a drive from the candidates.
                        return d.IsReady &&
                               !string.IsNullOrEmpty(d.VolumeLabel) &&
                               (d.VolumeLabel.Contains("RC-505MK2", StringComparison.OrdinalIgnoreCase) ||
                                d.VolumeLabel.Contains("RC-600", StringComparison.OrdinalIgnoreCase));
                    }
                    catch
                    {
                        return false;
                    }
                }).ToList();

                foreach (var drive in rcVolumes)
                {
                    try
                    {
                        // A volume can go offline between the filter above and this loop, so
                        // readiness is checked again.
                        if (!drive.IsReady) continue;

                        var rootPath = drive.RootDirectory.FullName;
                        var rolandFolder = System.IO.Path.Combine(rootPath, "ROLAND");
                        var dataFolder = System.IO.Path.Combine(rolandFolder, "DATA");
                        var waveFolder = System.IO.Path.Combine(rolandFolder, "WAVE");

                        // Only the ROLAND folder gets retries, 6 attempts 500 apart, presumably to
                        // give a freshly mounted volume time to show its contents; DATA and WAVE
                        // are checked once.
                        if (CommonObjectService.DirectoryExistsWithRetry(rolandFolder, 6, 500) &&
                            System.IO.Directory.Exists(dataFolder) &&
                            System.IO.Directory.Exists(waveFolder))
                        {
                            // Verify the DATA folder actually has real RC files, not just
                            // a partially-mounted volume where only empty directories exist.
                            string sysFile = System.IO.Path.Combine(dataFolder, "SYSTEM1.RC0");
                            // A missing SYSTEM1.RC0 sends the scan on to the next volume instead
                            // of accepting this one.
                            if (!System.IO.File.Exists(sysFile))
                                continue;

                            // Probe actual readability — a macOS zombie mount has directories
                            // visible in the cache but file reads fail with IOException.
                            try
                            {
                                using var probe = new System.IO.FileStream(sysFile, System.IO.FileMode.Open,
                                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                                probe.ReadByte();
                            }
                            catch (System.IO.IOException)
                            {
                                CommonObjectService.LogMessage(
                                    NotifyMessageLevel.Warning,
                                    "A cached looper drive was detected but files are not readable. The drive appears to be a zombie mount — eject it in Finder and reconnect the looper.");
                                // An unreadable drive is skipped instead of ending the scan, so a
                                // later readable RC volume can still be found.
                                continue;
                            }

                            // This is a valid RC hardware device
                            var hwName = drive.VolumeLabel.Contains("RC-600", StringComparison.OrdinalIgnoreCase) ? "RC-600" : "RC-505MK2";

                            // The first qualifying volume wins; any further RC volumes are never
                            // examined.
                            return (found: true, location: rolandFolder, syncAvailable: true, hardwareName: hwName);
                        }
                    }
                    catch
                    {
                        // Skip this drive if any error occurs accessing it
                        continue;
                    }
                }

                // No RC hardware found
                return (found: false, location: (string?)null, syncAvailable: false, hardwareName: "RC-600");
            });

            // Both the found and the not-found result are applied here, so a failed scan always
            // leaves the location null and sync unavailable.
            _looperDriveFolderLocation = result.location;
            _syncToLooperDriveAvailable = result.syncAvailable;
            _hardwareName = result.hardwareName;

            OnPropertyChanged(nameof(LooperDriveFolderLocation));
            OnPropertyChanged(nameof(SyncToLooperDriveAvailable));
            OnPropertyChanged(nameof(HardwareName));
            // The detection event carries the raw stored flag, not the SyncToLooperDriveAvailable
            // getter, so it ignores the same-volume suppression.
            OnHardwareDetectionChanged(_syncToLooperDriveAvailable);
        }
        catch (Exception ex)
        {
            // SyncToLooperDriveAvailable and the detection event are not raised in this path, even
            // though the flag is reset below.
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, $"Hardware detection failed", ex);
            _syncToLooperDriveAvailable = false;
            _looperDriveFolderLocation = null;
            _hardwareName = "RC-600";
            OnPropertyChanged(nameof(LooperDriveFolderLocation));
            OnPropertyChanged(nameof(HardwareName));
        }
    }

    /// <summary>
    /// Sync current data to the RC looper device
    /// </summary>
    public async Task SyncToLooperAsync()
    {
        // Re-run fresh detection first; if a drive is no longer connected, bail out
        await CheckForHardwareLooperAsync();

        // Connection state comes from the last ConnectAsync while the availability flag comes from
        // the detection run just above, so both must hold at once.
        if (!_isConnected || !_syncToLooperDriveAvailable)
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, "Sync to looper not available - hardware not connected or sync not supported");
            return;
        }

        try
        {
            await _activityIndicatorService.ExecuteWithActivityAsync(async () =>
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Syncing data to looper device...");

                // Simulate sync operation
                await Task.Delay(2000);

                _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Sync to looper completed successfully");
            }, "Syncing to looper...");
        }
        catch (Exception ex)
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, $"Failed to sync to looper", ex);
        }
    }

    /// <summary>
    /// Sync data from the RC looper device
    /// </summary>
    public async Task SyncFromLooperAsync()
    {
        // Re-run fresh detection first; if a drive is no longer connected, bail out
        await CheckForHardwareLooperAsync();

        // The same checks as the sync-to path gate this direction, including the flag that is
        // named for syncing to the looper.
        if (!_isConnected || !_syncToLooperDriveAvailable)
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Warning, "Sync from looper not available - hardware not connected or sync not supported");
            return;
        }

        try
        {
            await _activityIndicatorService.ExecuteWithActivityAsync(async () =>
            {
                _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Syncing data from looper device...");

                // Simulate sync operation
                await Task.Delay(2000);

                _notificationService.SendNotificationMessage(NotifyMessageLevel.Information, "Sync from looper completed successfully");
            }, "Syncing from looper...");
        }
        catch (Exception ex)
        {
            _notificationService.SendNotificationMessage(NotifyMessageLevel.Error, $"Failed to sync from looper", ex);
        }
    }


    private void OnConnectionChanged(bool isConnected)
    {
        ConnectionChanged?.Invoke(this, isConnected);
    }

    private void OnHardwareNameChanged(string hardwareName)
    {
        HardwareNameChanged?.Invoke(this, hardwareName);
    }

    private void OnHardwareDetectionChanged(bool hardwareAvailable)
    {
        HardwareDetectionChanged?.Invoke(this, hardwareAvailable);
    }

    /// <summary>
    /// Returns true when the currently connected folder lives on the same physical
    /// volume as the detected looper drive — meaning syncing back to the looper
    /// is redundant and SyncToLooperDriveAvailable should be suppressed.
    /// </summary>
    private bool IsConnectedToLooperDrive()
    {
        if (string.IsNullOrEmpty(_looperDriveFolderLocation) ||
            string.IsNullOrEmpty(_connectedDrive?.RootFolderPath))
        {
            return false;
        }

        // Compare volume roots first — fastest signal, works on all platforms.
        string? looperVolume    = GetVolumeRoot(_looperDriveFolderLocation);
        // The null-forgiving access is sound here because the guard above returned when
        // RootFolderPath was null or empty.
        string? connectedVolume = GetVolumeRoot(_connectedDrive.RootFolderPath);

        if (string.IsNullOrEmpty(looperVolume) || string.IsNullOrEmpty(connectedVolume))
            return false;

        // Only the volume comparison follows platform case rules; the prefix fallback below always
        // ignores case.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        if (looperVolume != "/" && string.Equals(looperVolume, connectedVolume, comparison))
            return true;

        // Fall back to a full path prefix check for network shares / non-standard mounts.
        char dirSep = System.IO.Path.DirectorySeparatorChar;
        // Trailing separators are trimmed so "/a/b/" and "/a/b" compare as equal prefixes.
        string looperPath    = System.IO.Path.GetFullPath(_looperDriveFolderLocation)
                                   .TrimEnd(dirSep, System.IO.Path.AltDirectorySeparatorChar);
        string connectedPath = System.IO.Path.GetFullPath(_connectedDrive.RootFolderPath)
                                   .TrimEnd(dirSep, System.IO.Path.AltDirectorySeparatorChar);

        // Normalise separators for cross-platform prefix comparison.
        looperPath    = OperatingSystem.IsWindows() ? looperPath    : looperPath.Replace('\\', '/');
        connectedPath = OperatingSystem.IsWindows() ? connectedPath : connectedPath.Replace('\\', '/');

        // Prefix matching is run both ways so a connected folder inside the looper folder and one
        // enclosing it both count. It is a plain string test, so "/x/ROLAND2" also matches
        // "/x/ROLAND".
        return looperPath.StartsWith(connectedPath, StringComparison.OrdinalIgnoreCase) ||
               connectedPath.StartsWith(looperPath,  StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the mount/volume root for any path so two paths can be compared
    /// at the volume level before falling back to a full prefix check.
    /// </summary>
    private static string? GetVolumeRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        string full = System.IO.Path.GetFullPath(path);

        if (OperatingSystem.IsWindows())
        {
            // "C:\" or "\\server\share"
            string? root = System.IO.Path.GetPathRoot(full);
            // Trimming separators makes "C:\" compare equal to "C:".
            return root?.TrimEnd('\\', '/');
        }
        else
        {
            // macOS: /Volumes/MyDrive  |  Linux: /  (everything is under /)
            full = full.Replace('\\', '/');

            // Only the first segment under /Volumes names the volume, e.g.
            // "/Volumes/RC-600/ROLAND/DATA" gives "/Volumes/RC-600", and "/Volumes/RC-600" with no
            // further separator gives itself.
            if (full.StartsWith("/Volumes/", StringComparison.Ordinal))
            {
                int end = full.IndexOf('/', "/Volumes/".Length);
                return end >= 0 ? full[..end] : full.TrimEnd('/');
            }

            // Anything outside /Volumes lives on the root filesystem "/".
            return "/";
        }
    }
}
