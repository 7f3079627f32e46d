/*
 * Busy-indicator contract: show or hide it, or wrap an operation in it; MainViewModel mirrors
 * ActivityChanged's IsActive in ShowActivityIndicator.
 */
namespace RC600_Editor.Services;

public interface IActivityIndicatorService
{
    bool ShowActivityIndicator { get; }
    event EventHandler<ActivityIndicatorEventArgs> ActivityChanged;
    void ShowActivity(string message = null);
    void HideActivity();
    Task ExecuteWithActivityAsync(Func<Task> operation, string message = null);
    Task<T> ExecuteWithActivityAsync<T>(Func<Task<T>> operation, string message = null);
}
