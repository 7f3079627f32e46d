/*
 * Sits between the shell's views and the app's services: the constructor subscribes to the
 * hardware, notification, licence, activity and navigation services and to the messenger, turning
 * their events into this object's property changes so bindings on the pass-through properties
 * refresh. Most state reads straight through to the hardware or licence service, and settings live
 * in Preferences under their property names. Navigate asks the navigation service for the view
 * first and then shows it through the shell, and GetBpmInfo runs the BPM dialog and folds a typed
 * tempo into the WAV's BpmInfo.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using RC600_Editor.Classes;
using RC600_Editor.RCDrummer.Classes;
using RC600_Editor.Services;

namespace RC600_Editor.ViewModels;

/// <summary>
/// The app's hub: the connected drive, the app's state and settings, and the shell's commands.
/// Hardware, notifications, dialogs and the licence go through the services it is given.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IHardwareConnectionService _hardwareConnectionService;
    private readonly INotificationService _notificationService;
    private readonly IDialogService _dialogService;
    private readonly ILicensingService _licensingService;
    private readonly INavigationService _navigationService;

    /// <summary>
    /// The activity service is only subscribed to, not kept; each handler below turns a service
    /// event into a change of this object's properties.
    /// </summary>
    public MainViewModel(IHardwareConnectionService hardwareConnectionService, INotificationService notificationService,
        IDialogService dialogService, ILicensingService licensingService, INavigationService navigationService,
        IActivityIndicatorService activityIndicatorService)
    {
        _hardwareConnectionService = hardwareConnectionService;
        _notificationService = notificationService;
        _dialogService = dialogService;
        _licensingService = licensingService;
        _navigationService = navigationService;

        // Forwarded by name: ConnectedDrive, IsConnected and the other pass-through properties
        // refresh only because they share the service's property names.
        _hardwareConnectionService.PropertyChanged += (_, e) => OnPropertyChanged(e.PropertyName);
        _hardwareConnectionService.ConnectionChanged += (_, _) => OnPropertyChanged(nameof(ConnectedDrive));
        // Every message, including those this class sends, replaces NotificationMessage, so the
        // latest one wins.
        _notificationService.NotificationSent += (_, e) => NotificationMessage = e.Message;
        _licensingService.LicenseChanged += (_, _) => OnPropertyChanged(nameof(IsDemoMode));
        activityIndicatorService.ActivityChanged += (_, e) => ShowActivityIndicator = e.IsActive;
        // A hosted view refreshes each time it is shown.
        _navigationService.Navigated += async (_, e) =>
        {
            // The handler is async void, so an exception could not reach whoever raised Navigated;
            // it is reported with the route instead.
            try
            {
                if (_navigationService.CurrentView is IHostedView view)
                    await view.OnActivatedAsync();
            }
            catch (Exception ex)
            {
                SendNotificationMessage(NotifyMessageLevel.Error, $"Showing {e.ToRoute} failed", ex);
            }
        };
        // Drives and set lists send their notifications through the messenger.
        WeakReferenceMessenger.Default.Register<NotificationMessage>(this, (_, m) =>
            SendNotificationMessage(m.Value.NotifyMessageLevel, m.Value.Message, m.Value.Exception));
    }

    #region Shell

    private Brush? _backgroundBrush;
    public Brush BackgroundBrush
    {
        // An unset or null brush falls back to the shared one, read on each get.
        get => _backgroundBrush ?? CommonObjectService.BackgroundBrush;
        set => SetProperty(ref _backgroundBrush, value);
    }

    public string CurrentVersion => AppVersionInfo.CurrentVersion;

    [ObservableProperty]
    private bool _showRhythmEditor = true;

    /// <summary>
    /// Shows the route's view: through its shell section where the shell has one, else (LogView)
    /// on a page of its own over the current one.
    /// </summary>
    [RelayCommand]
    private async Task Navigate(string route)
    {
        // The navigation service runs first so CurrentView is the route's view by the time a page
        // is pushed; with no shell the navigation stops there.
        await _navigationService.NavigateToAsync(route);
        if (Shell.Current is not { } shell)
            return;
        // Searches every shell item's sections for content with this route; the double slash makes
        // the route absolute.
        if (shell.Items.SelectMany(i => i.Items).SelectMany(s => s.Items).Any(c => c.Route == route))
            await shell.GoToAsync("//" + route);
        else if (_navigationService.CurrentView is { } view)
        {
            // The view may still sit on the page it was shown on last time.
            if (view.Parent is ContentPage previous)
                previous.Content = null;
            // A fresh page, titled with the route, is pushed each time.
            await shell.Navigation.PushAsync(new ContentPage { Title = route, Content = view });
        }
    }

    [RelayCommand]
    private void Quit() => Application.Current?.Quit();

    #endregion Shell

    #region State

    public RcDrive ConnectedDrive => _hardwareConnectionService.ConnectedDrive;
    public bool IsConnected => _hardwareConnectionService.IsConnected;
    private string? _hardwareRevision;
    /// <summary>
    /// A set value overrides the service's revision; setting null returns to it.
    /// </summary>
    public string? HardwareRevision
    {
        get => _hardwareRevision ?? _hardwareConnectionService.HardwareRevision;
        set => SetProperty(ref _hardwareRevision, value);
    }
    public bool SyncToLooperDriveAvailable => _hardwareConnectionService.SyncToLooperDriveAvailable;
    public string? LooperDriveFolderLocation => _hardwareConnectionService.LooperDriveFolderLocation;
    public bool IsDemoMode => _licensingService.IsDemoMode;

    private string? _hardwareName;
    public string HardwareName
    {
        get => _hardwareName ?? _hardwareConnectionService.HardwareName;
        set
        {
            // The drive reports the card's model here; the value definitions follow it.
            CommonObjectService.HardwareName = value;
            // CommonObjectService takes the name before SetProperty raises the change, so handlers
            // of that change see the new name; it is updated even when the value is unchanged and
            // no change is raised.
            SetProperty(ref _hardwareName, value);
        }
    }

    [ObservableProperty]
    private bool _isTaskView;

    [ObservableProperty]
    private string? _activeTaskName;

    [ObservableProperty]
    private bool _showActivityIndicator;

    [ObservableProperty]
    private string? _notificationMessage;

    [ObservableProperty]
    private string? _logStreamText;

    [ObservableProperty]
    private Exception? _lastException;

    /// <summary>
    /// Replacing the list raises a change; adding to it does not.
    /// </summary>
    [ObservableProperty]
    private List<string> _userRhythmPatterns = [];

    [ObservableProperty]
    private RcRhythmEditor? _rhythmEditor;

    public WavStudio WavStudio { get; } = new();

    [ObservableProperty]
    private bool _hasAssociatedEditorWav;

    #endregion State

    #region Settings

    /// <summary>
    /// Settings are kept in Preferences, so they come back after a restart.
    /// </summary>
    private bool GetSetting(bool defaultValue, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
        => Preferences.Default.Get(name, defaultValue);

    /// <summary>
    /// The caller's property name is the Preferences key, so renaming a setting property orphans
    /// its stored value; every set writes and notifies, even an unchanged value.
    /// </summary>
    private void SetSetting(bool value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        Preferences.Default.Set(name, value);
        OnPropertyChanged(name);
    }

    /// <summary>
    /// Defaults when nothing is stored: true for logging and integrity checks, false for the rest.
    /// </summary>
    public bool LoggingEnabled { get => GetSetting(true); set => SetSetting(value); }
    public bool AutoConnectOnStartup { get => GetSetting(false); set => SetSetting(value); }
    public bool AutoConnectToLooperOnStartup { get => GetSetting(false); set => SetSetting(value); }
    public bool AutoUpdateOnStartup { get => GetSetting(false); set => SetSetting(value); }
    public bool OnConnectPerformIntegrityChecks { get => GetSetting(true); set => SetSetting(value); }
    public bool OnConnectOpenLooperLastActive { get => GetSetting(false); set => SetSetting(value); }
    public bool OnConnectOpenEditorLastActive { get => GetSetting(false); set => SetSetting(value); }
    public bool SyncLocationSections { get => GetSetting(false); set => SetSetting(value); }
    public bool DocumentBasketOnly { get => GetSetting(false); set => SetSetting(value); }

    #endregion Settings

    #region Calls

    /// <summary>
    /// True only on Windows when the process is elevated.
    /// </summary>
    public static bool IsWindowsRunningAsAdmin => OperatingSystem.IsWindows() && Environment.IsPrivilegedProcess;

    public static Task RunOnUiAsync(Action action) => CommonObjectService.RunOnUiAsync(action);

    /// <summary>
    /// A delay of 0 sends at once; otherwise the message goes out after the delay.
    /// </summary>
    public void SendNotificationMessage(NotifyMessageLevel messageLevel, string message, Exception? exception = null, int delayTimeMs = 0)
    {
        // The delayed path returns at once and sends from a thread-pool continuation that nobody
        // awaits.
        if (delayTimeMs == 0)
            _notificationService.SendNotificationMessage(messageLevel, message, exception);
        else
            Task.Delay(delayTimeMs).ContinueWith(_ => _notificationService.SendNotificationMessage(messageLevel, message, exception));
    }

    public Task DisplayAlert(string title, string message, string cancel) => _dialogService.DisplayAlert(title, message, cancel);

    public Task<bool> DisplayAlert(string title, string message, string accept, string cancel) => _dialogService.DisplayAlert(title, message, accept, cancel);

    public Task<bool> ConnectAsync(string location) => _hardwareConnectionService.ConnectAsync(location);

    public Task ConnectHardware() => _hardwareConnectionService.ConnectHardwareAsync();

    /// <summary>
    /// Asks for a WAV's BPM in the BPM dialog: the picked suggestion, or the typed BPM when it
    /// differs and lies within 40-300. Null when cancelled.
    /// </summary>
    public async Task<BpmInfo?> GetBpmInfo(WavInfo wavInfo, string title, double tempo, int beatsInBar)
    {
        // Cleared first, so a pick left from an earlier call is never returned.
        wavInfo.BpmInfo = null;
        // The dialog always gets a quarter-note meter: beatsInBar over 4.
        var bpmPopup = new Dialogs.BpmPickerDialog
        {
            HeaderTitle = title,
            Tempo = tempo,
            BindingContext = wavInfo,
            MemoryTimeSignature = new TimeSignature(beatsInBar, 4)
        };
        await DialogService.ShowPopupAsync(bpmPopup);

        var manualBpm = bpmPopup.ManualBpm;
        // A ManualBpm that converts to -1 is the dialog's cancel mark.
        if (Convert.ToInt32(manualBpm) == -1)
            return null;
        if (bpmPopup.SelectedItem is BpmInfo bpmInfo)
            wavInfo.BpmInfo = bpmInfo;
        // A typed BPM replaces the pick when it lies in 40-300 and differs at one decimal: pick
        // 120.04 and typed 120 both round to 120.0, so the pick stays; typed 126 with no pick is
        // set as manual.
        if (manualBpm is >= 40 and <= 300 && (wavInfo.BpmInfo == null || Math.Round(wavInfo.BpmInfo.Bpm, 1) != Math.Round(manualBpm, 1)))
            wavInfo.SetManualBpm(manualBpm, beatsInBar, 4);
        // With no pick and a typed BPM outside 40-300, BpmInfo is still null here, so the result
        // looks the same as a cancel.
        return wavInfo.BpmInfo;
    }

    #endregion Calls
}
