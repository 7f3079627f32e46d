/*
 * Builds the app: it names App as the application, then registers each service behind its
 * interface, the view models and every page, all as singletons, so whatever resolves one of them
 * gets the same shared instance.
 */
using RC600_Editor.RCDrummer.Classes;
using RC600_Editor.RCDrummer.Views;
using RC600_Editor.Services;
using RC600_Editor.ViewModels;
using RC600_Editor.Views;

namespace RC600_Editor;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        // UseMauiApp<App> makes App the application the platform starts.
        builder.UseMauiApp<App>();

        var services = builder.Services;
        services.AddSingleton<IDialogService, DialogServiceImpl>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IHardwareConnectionService, HardwareConnectionService>();
        services.AddSingleton<ILicensingService, LicensingService>();
        services.AddSingleton<IMidiDeviceService, MidiDeviceService>();
        services.AddSingleton<IActivityIndicatorService, ActivityIndicatorService>();
        // Whatever asks for IVideoService receives MockVideoService.
        services.AddSingleton<IVideoService, MockVideoService>();
        services.AddSingleton<MainViewModel>();
        // RcRhythmEditor is registered as a concrete class, so it must be asked for by that type.
        services.AddSingleton<RcRhythmEditor>();

        // One instance per view, so the shell and NavigationService show the same view.
        services.AddSingleton<HomePage>();
        services.AddSingleton<MemoryPage>();
        services.AddSingleton<SystemPage>();
        services.AddSingleton<MemoryManagerPage>();
        services.AddSingleton<SetManagerPage>();
        services.AddSingleton<AudioPage>();
        services.AddSingleton<DrumPadPage>();
        services.AddSingleton<WavStudioPage>();
        services.AddSingleton<Community>();
        services.AddSingleton<SettingsPage>();
        services.AddSingleton<LogView>();
        services.AddSingleton<WhatsNew>();
        services.AddSingleton<VideoPage>();
        services.AddSingleton<AboutPage>();
        services.AddSingleton<Help>();

        // Every registration must come before Build, which creates the service provider from them.
        return builder.Build();
    }
}
