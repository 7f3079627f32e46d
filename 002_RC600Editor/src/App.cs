/*
 * Builds the application from injected services. It hands them and the main view model to
 * CommonObjectService, merges the style dictionary into the app resources, and starts licensing
 * and navigation setup. Its one window hosts an AppShell bound to that view model.
 */
using RC600_Editor.Services;
using RC600_Editor.ViewModels;

namespace RC600_Editor;

/// <summary>
/// The application: wires the services into CommonObjectService and opens the shell's window.
/// </summary>
public class App : Application
{
    private readonly MainViewModel _mainViewModel;

    public App(IServiceProvider serviceProvider, MainViewModel mainViewModel, IHardwareConnectionService hardwareConnectionService,
        INotificationService notificationService, IActivityIndicatorService activityIndicatorService,
        ILicensingService licensingService, IDialogService dialogService, INavigationService navigationService)
    {
        CommonObjectService.Initialize(serviceProvider, hardwareConnectionService, notificationService, activityIndicatorService, licensingService, dialogService);
        CommonObjectService.ViewModel = mainViewModel;
        _mainViewModel = mainViewModel;
        // Merged in the constructor, so the styles are in place before CreateWindow builds the
        // shell.
        Resources.MergedDictionaries.Add(new Resources.Styles.AppStyles());
        // Neither task is awaited, so the constructor returns before licensing and navigation
        // finish initializing.
        _ = licensingService.InitializeAsync();
        _ = navigationService.InitializeAsync();
    }

    protected override Window CreateWindow(IActivationState? activationState)
        => new(new AppShell { BindingContext = _mainViewModel });
}
