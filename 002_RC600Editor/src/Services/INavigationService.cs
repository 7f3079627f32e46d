/*
 * Navigation contract: resolves a route to CurrentView, raises Navigated, and groups routes into
 * sections.
 */
namespace RC600_Editor.Services;

public interface INavigationService
{
    View? CurrentView { get; }
    event EventHandler<PageNavigationEventArgs>? Navigated;
    Task NavigateToAsync(string route);
    string GetSectionForRoute(string route);
    IEnumerable<string> GetRoutesInSection(string section);
    Task InitializeAsync();
}
