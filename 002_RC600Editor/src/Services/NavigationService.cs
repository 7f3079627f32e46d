using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;
using RC600_Editor.RCDrummer.Views;
using RC600_Editor.Views;

namespace RC600_Editor.Services;

/// <summary>
/// Concrete implementation of INavigationService using dependency injection
/// to resolve pages from the service provider.
/// </summary>
public class NavigationService : INavigationService
{
    private readonly IServiceProvider _serviceProvider;
    private View? _currentView;
    /// <summary>
    /// A sentinel not in the route table makes the first navigation differ from the current route,
    /// so it always proceeds.
    /// </summary>
    private string _currentRoute = "_not_set_";

    private readonly Dictionary<string, Type> _routes = new()
    {
        { "HomePage", typeof(HomePage) },
        { "MemoryPage", typeof(MemoryPage) },
        { "SystemPage", typeof(SystemPage) },
        { "MemoryManagerPage", typeof(MemoryManagerPage) },
        { "SetManagerPage", typeof(SetManagerPage) },
        { "AudioPage", typeof(AudioPage) },
        { "DrumPadPage", typeof(DrumPadPage) },
        { "WavStudioPage", typeof(WavStudioPage) },
        { "CommunityPage", typeof(Community) },
        { "SettingsPage", typeof(SettingsPage) },
        { "LogView", typeof(LogView) },
        { "WhatsNew", typeof(WhatsNew) },
        { "Video", typeof(VideoPage) },
        { "AboutPage", typeof(AboutPage) },
        { "Help", typeof(Help) }
    };

    private readonly Dictionary<string, string> _routeSections = new()
    {
        { "HomePage", "Screens" },
        { "MemoryPage", "Screens" },
        { "SystemPage", "Screens" },
        { "MemoryManagerPage", "Screens" },
        { "SetManagerPage", "Screens" },
        { "AudioPage", "OtherScreens" },
        { "DrumPadPage", "OtherScreens" },
        { "WavStudioPage", "OtherScreens" },
        { "CommunityPage", "OtherScreens" },
        { "SettingsPage", "Help" },
        { "LogView", "Help" },
        { "WhatsNew", "Help" },
        { "AboutPage", "Help" },
        { "Help", "Help" }
    };

    public NavigationService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public View? CurrentView => _currentView;

    public event EventHandler<PageNavigationEventArgs>? Navigated;

    public async Task NavigateToAsync(string route)
    {
        try
        {
            // Normalize route - strip any leading "/" prefixes that Shell used to require
            route = route.TrimStart('/');
            
            // Unknown routes are ignored silently, and the current view and route stay as they
            // were.
            if (!_routes.ContainsKey(route)) return;
            
            var previousRoute = _currentRoute;
            // The route is recorded before the view resolves, so after a failed resolve, asking
            // again for this route returns early as a repeat.
            _currentRoute = route; // Set this FIRST - before any operations that could fail
            
            // Navigating to the route already shown does nothing and raises no event.
            if (previousRoute != null && previousRoute == _currentRoute)
            {
                return;
            }

            // Resolve page from DI container
            var viewType = _routes[route];
            View? view;
            try
            {
                view = _serviceProvider.GetRequiredService(viewType) as View;
            }
            catch (Exception ex)
            {
                // Log the exception for debugging
                CommonObjectService.LogError($"NavigationService: Failed to resolve '{route}'", ex);
                // Resolve errors are logged here with the route, then again by the outer handler.
                throw; // Re-throw to be caught by the outer catch block
            }
            
            if (view == null)
            {
                return;
            }

            _currentView = view;

            // Get section from route mapping - all routes should be mapped
            var section = GetSectionForRoute(route);

            // Raise navigation event for UI to respond
            Navigated?.Invoke(this, new PageNavigationEventArgs
            {
                FromRoute = previousRoute,
                ToRoute = route,
                Section = section
            });

            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            CommonObjectService.LogError($"NavigationService: Error navigating to '{route}'", ex);
            // Don't rethrow - allow app to continue with previous view
        }
    }

    public string GetSectionForRoute(string route)
    {
        // Look up section from the route mapping dictionary
        // If not found, default to "Screens" as a safety net
        if (_routeSections.TryGetValue(route, out var section))
        {
            return section;
        }
        // Default fallback - all routes should be mapped, but be defensive
        return "Screens";
    }

    public IEnumerable<string> GetRoutesInSection(string section)
    {
        // Returns routes in section order from the dictionary; "Video" has no section entry, so it
        // appears in no section and maps to "Screens".
        return _routeSections.Where(kvp => kvp.Value == section).Select(kvp => kvp.Key);
    }

    /// <summary>
    /// Initializes the navigation service with the HomePage and sets it as current.
    /// </summary>
    public async Task InitializeAsync()
    {
        await NavigateToAsync("HomePage");
    }
}
