/*
 * Contract for the looper connection: the connected drive and hardware details as properties, and
 * connecting, disconnecting, detecting and syncing both ways as tasks. MainViewModel forwards its
 * PropertyChanged by name and refreshes ConnectedDrive on ConnectionChanged.
 */
using System.ComponentModel;
using RC600_Editor.Classes;

namespace RC600_Editor.Services;

public interface IHardwareConnectionService : INotifyPropertyChanged
{
    RcDrive ConnectedDrive { get; }
    bool IsConnected { get; }
    string HardwareName { get; }
    string? HardwareRevision { get; }
    bool SyncToLooperDriveAvailable { get; }
    string? LooperDriveFolderLocation { get; }
    event EventHandler<bool>? ConnectionChanged;
    event EventHandler<string>? HardwareNameChanged;
    event EventHandler<bool>? HardwareDetectionChanged;
    Task<bool> ConnectAsync(string location);
    Task ConnectHardwareAsync();
    Task DisconnectAsync();
    Task CheckForHardwareLooperAsync();
    Task SyncToLooperAsync();
    Task SyncFromLooperAsync();
}
