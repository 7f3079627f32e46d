using System.Text.Json;
using System.Text;
using RC600_Editor.Classes;

namespace RC600_Editor.Services;

/// <summary>
/// Service for validating and managing licensing
/// </summary>
public class LicensingService : ILicensingService
{
    #region Private data

    private readonly INotificationService _notificationService;

    private bool _isUnlocked;
    private string _licenseKey;
    private string _licenseUser;
    #endregion

    #region Constructor

    /// <summary>
    /// Initializes the LicensingService with a notification service.
    /// </summary>
    /// <param name="notificationService">The notification service used to report licensing events and errors.</param>
    public LicensingService(INotificationService notificationService)
    {
        _notificationService = notificationService;
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets a value indicating whether the application is unlocked for the current user.
    /// </summary>
    /// <remarks>The unlock state is true when a valid license key and user email are stored and the
    /// license has been confirmed. Subscribe to the <see cref="LicenseChanged"/> event to be notified when this
    /// value changes.</remarks>
    public bool IsUnlocked => _isUnlocked;

    /// <summary>
    /// Gets a value indicating whether the application is running in demo mode.
    /// </summary>
    public bool IsDemoMode => !_isUnlocked;

    /// <summary>
    /// The currently registered license key, or null when no license has been activated.
    /// </summary>
    public string LicenseKey => _licenseKey;

    /// <summary>
    /// The email address associated with the current license, or null when no license has been activated.
    /// </summary>
    public string LicenseUser => _licenseUser;

    /// <summary>
    /// Returns whether a valid license has been stored (does not verify with the server).
    /// </summary>
    public bool IsLicensed => !string.IsNullOrEmpty(_licenseKey) && !string.IsNullOrEmpty(_licenseUser);

    #endregion

    #region Public Events

    /// <summary>
    /// Occurs when the license state changes, indicating that the unlock status has been updated.
    /// </summary>
    /// <remarks>Subscribe to this event to be notified when the application transitions between licensed
    /// and unlicensed states. The event is raised after all license validation steps are complete. Handlers can use
    /// this event to update UI elements or enable/disable features based on the current license status.</remarks>
    public event EventHandler? LicenseChanged;

    #endregion


    /// <summary>
    /// Initialize the licensing service and load stored license data
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            // Only the key and the email are loaded; _isUnlocked stays false until
            // ValidateLicenseAsync or a cached check sets it.
            _licenseKey = await SecureStorage.Default.GetAsync("license_key");
            _licenseUser = await SecureStorage.Default.GetAsync("user_email");
        }
        catch (Exception ex)
        {
            _notificationService?.SendNotificationMessage(NotifyMessageLevel.Error, "Failed to initialize licensing service", ex);
        }
    }

    /// <summary>
    /// Set license information after user enters valid license key and email
    /// </summary>
    public async Task SetLicenseAsync(string licenseKey, string licenseUser)
    {
        try
        {
            // Trimming happens before storage and validation, so stored values never carry
            // surrounding whitespace.
            _licenseKey = licenseKey?.Trim();
            _licenseUser = licenseUser?.Trim();

            // If either value is empty after trimming, nothing is stored or validated, yet the
            // fields still take the empty values and LicenseChanged still fires.
            if (!string.IsNullOrEmpty(_licenseKey) && !string.IsNullOrEmpty(_licenseUser))
            {
                await SecureStorage.Default.SetAsync("license_key", _licenseKey);
                await SecureStorage.Default.SetAsync("user_email", _licenseUser);

                // ValidateLicenseAsync raises LicenseChanged itself, so a full validation notifies
                // subscribers twice.
                var isValid = await ValidateLicenseAsync();
                if(isValid){
                    _notificationService?.SendNotificationMessage(NotifyMessageLevel.Information, $"RC-Editor licensed to {_licenseUser}");
                }                
            }
            
            // Notify subscribers that licensing status has changed
            OnLicenseChanged();
        }
        catch (Exception ex)
        {
            _notificationService?.SendNotificationMessage(NotifyMessageLevel.Error, "Failed to set license", ex);
        }
    }

    /// <summary>
    /// Remove/delete existing license and revert to demo mode
    /// </summary>
    public async Task RemoveLicenseAsync()
    {
        try
        {
            _notificationService?.SendNotificationMessage(NotifyMessageLevel.Warning, $"License removal requested for user: {_licenseUser}");
            
            // Remove all license data from secure storage
            SecureStorage.Default.Remove("license_key");
            SecureStorage.Default.Remove("user_email");
            SecureStorage.Default.Remove("license_check_date");
            SecureStorage.Default.Remove("license_purchase_date");
            // Removing license_enabled and then writing "False" leaves an explicit disabled flag
            // in storage, and with the check date gone the cached-verification fallback cannot
            // unlock.
            SecureStorage.Default.Remove("license_enabled");
            
            await SecureStorage.Default.SetAsync("license_enabled", false.ToString());

            // Clear internal state
            _licenseKey = string.Empty;
            _licenseUser = string.Empty;
            _isUnlocked = false;
            
            // Notify subscribers that license has been removed
            OnLicenseChanged();
            
            _notificationService?.SendNotificationMessage(NotifyMessageLevel.Information, "License has been removed successfully");
        }
        catch (Exception ex)
        {
            _notificationService?.SendNotificationMessage(NotifyMessageLevel.Error, "Failed to remove license", ex);
        }
    }

    /// <summary>
    /// Validate current license key and email
    /// </summary>
    public async Task<bool> ValidateLicenseAsync()
    {
        try
        {
            // Returns without raising LicenseChanged, but only after clearing the unlock state.
            if (string.IsNullOrEmpty(_licenseKey) || string.IsNullOrEmpty(_licenseUser))
            {
                _isUnlocked = false;
                return false;
            }

            // Validate the license and return the result
            var isValid = await PerformLicenseValidationAsync(_licenseKey, _licenseUser);
            
            // Update the unlock status
            _isUnlocked = isValid;
            
            // Notify subscribers that licensing status has changed
            OnLicenseChanged();
            
            return isValid;
        }
        catch (Exception ex)
        {
            _notificationService?.SendNotificationMessage(NotifyMessageLevel.Error, "License validation failed", ex);
            // verification failed
            _isUnlocked = false;
            return false;
        }
    }

    /// <summary>
    /// This is the only path that unlocks from the cached check date without contacting the server.
    /// </summary>
    private async Task LoadLicenseFromStorageAsync()
    {
        try
        {
            // Load license data from secure storage
            _licenseKey = await SecureStorage.Default.GetAsync("license_key");
            _licenseUser = await SecureStorage.Default.GetAsync("user_email");
            
            if (!string.IsNullOrEmpty(_licenseKey) && !string.IsNullOrEmpty(_licenseUser))
            {
                _notificationService?.SendNotificationMessage(NotifyMessageLevel.Information, $"License data loaded for user: {_licenseUser}");
            }
            
            // Check for license status and expiration
            var licenseCheckDate = await SecureStorage.Default.GetAsync("license_check_date");
            var licenseEnabledString = await SecureStorage.Default.GetAsync("license_enabled");
            
            if (!string.IsNullOrEmpty(licenseCheckDate) &&
                !string.IsNullOrEmpty(licenseEnabledString))
            {
                // TryParse reads the stored "yyyy-MM-dd" date using the current culture's rules.
                if (DateTime.TryParse(licenseCheckDate, out DateTime checkDate) &&
                    bool.TryParse(licenseEnabledString, out bool licenseEnabled))
                {
                    // License is unlocked if:
                    // 1. checkDate >= today (within validity period)
                    // 2. License is enabled
                    if (checkDate >= DateTime.Now.Date && licenseEnabled)
                    {
                        // Nothing here ever sets _isUnlocked to false, so a stale cache leaves an
                        // earlier unlock in place.
                        _isUnlocked = true;
                        OnLicenseChanged();
                        _notificationService?.SendNotificationMessage(NotifyMessageLevel.Information, $"RC-Editor licensed to {_licenseUser}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _notificationService?.SendNotificationMessage(NotifyMessageLevel.Warning, "Failed to load license from storage", ex);
        }
    }

    /// <summary>
    /// Perform the actual license validation against a service
    /// </summary>
    private async Task<bool> PerformLicenseValidationAsync(string licenseKey, string licenseUser)
    {
        try
        {
            // A new HttpClient is created and disposed on every validation call.
            using var httpClient = new HttpClient();

            // Create the request body
            var requestBody = new
            {
                licenseKey = licenseKey,
                buyerEmail = licenseUser
            };

            // Serialize the request
            var json = JsonSerializer.Serialize(requestBody);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // Call the license verification endpoint
            var response = await httpClient.PostAsync("https://licensing.example/api/verifylicense", content);

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                var licenseResponse = JsonSerializer.Deserialize<RC600_Editor.Classes.VerifyLicenseResponse>(responseContent);

                // Key and email must both match the values sent, ignoring case and surrounding
                // whitespace, and Enabled must be true; anything else, including a null response,
                // counts as invalid.
                if ((licenseResponse?.LicenseKey?.Trim().Equals(licenseKey.Trim(), StringComparison.OrdinalIgnoreCase) ?? false) &&
                     (licenseResponse?.BuyerEmail?.Trim().Equals(licenseUser.Trim(), StringComparison.OrdinalIgnoreCase) ?? false) &&
                     (licenseResponse?.Enabled==true))
                {
                    // Cache the verification result and timestamp
                    await SecureStorage.Default.SetAsync("license_check_date", DateTime.Now.AddMonths(1).ToString("yyyy-MM-dd"));
                    await SecureStorage.Default.SetAsync("license_enabled", licenseResponse.Enabled.ToString());
                    // A non-success status or a mismatch returns false without the cache fallback;
                    // only an exception falls back to the cache.
                    return true;
                }
            }
            // Other responses or cannot connect to host
            return false;
        }
        catch(Exception ex)
        {
            _notificationService?.SendNotificationMessage(NotifyMessageLevel.Warning, "License validation network request failed", ex);
            
            // Network failures fall back to the most recent successful verification while it is still current
            if (string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(licenseUser))
                return false;

            // The cache is not tied to a particular key or email, so any stored successful check
            // counts for the values passed in.
            return await HasCurrentCachedVerificationAsync();
        }
    }

    /// <summary>
    /// Returns whether a cached server verification exists that is enabled and still within its validity period
    /// </summary>
    private static async Task<bool> HasCurrentCachedVerificationAsync()
    {
        try
        {
            var licenseCheckDate = await SecureStorage.Default.GetAsync("license_check_date");
            var licenseEnabledString = await SecureStorage.Default.GetAsync("license_enabled");

            // Missing or unparsable values make TryParse return false, so an absent cache never
            // unlocks.
            return DateTime.TryParse(licenseCheckDate, out DateTime checkDate) &&
                   bool.TryParse(licenseEnabledString, out bool licenseEnabled) &&
                   checkDate >= DateTime.Now.Date && licenseEnabled;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Send a notification message indicating that an action is not available in demo mode
    /// </summary>
    public void SendDemoNotificationMessage(string action)
    {
        _notificationService?.SendNotificationMessage(NotifyMessageLevel.Information, $"Demo mode: {action} feature disabled. Please purchase a license to enable this functionality.");
    }

    /// <summary>
    /// Raises the LicenseChanged event to notify subscribers that the licensing status has changed
    /// </summary>
    private void OnLicenseChanged()
    {
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }
}
