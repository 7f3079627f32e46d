/*
 * Licence contract: unlock, demo and licensed flags, the stored key and user, and async set,
 * remove and validate calls; LicenseChanged makes MainViewModel refresh IsDemoMode.
 */
namespace RC600_Editor.Services;

public interface ILicensingService
{
    bool IsUnlocked { get; }
    bool IsDemoMode { get; }
    bool IsLicensed { get; }
    string LicenseKey { get; }
    string LicenseUser { get; }
    event EventHandler? LicenseChanged;
    Task InitializeAsync();
    Task SetLicenseAsync(string licenseKey, string licenseUser);
    Task RemoveLicenseAsync();
    Task<bool> ValidateLicenseAsync();
    void SendDemoNotificationMessage(string action);
}
