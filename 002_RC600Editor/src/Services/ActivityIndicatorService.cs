/*
 * Tracks whether a busy indicator should show, with an optional message, and raises
 * ActivityChanged only when the on/off state flips. ShowActivity and HideActivity set or clear the
 * message before toggling, and the ExecuteWithActivityAsync overloads await an operation between
 * them.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Dispatching;

namespace RC600_Editor.Services;

public class ActivityIndicatorService : IActivityIndicatorService
{
    private bool _showActivityIndicator = false;
    private string _currentMessage = null;

    public event EventHandler<ActivityIndicatorEventArgs> ActivityChanged;

    public bool ShowActivityIndicator
    {
        get => _showActivityIndicator;
        set
        {
            // Setting the same value again raises no event, so a second ShowActivity with a new
            // message does not notify listeners.
            if (_showActivityIndicator != value)
            {
                _showActivityIndicator = value;
                ActivityChanged?.Invoke(this, new ActivityIndicatorEventArgs(value, _currentMessage));
            }
        }
    }

    public void ShowActivity(string message = null)
    {
        _currentMessage = message;
        ShowActivityIndicator = true;
    }

    public void HideActivity()
    {
        _currentMessage = null;
        ShowActivityIndicator = false;
    }

    public async Task ExecuteWithActivityAsync(Func<Task> operation, string message = null)
    {
        ShowActivity(message);
        try
        {
            await operation();
        }
        finally
        {
            // Runs even when the operation throws, so the indicator is turned off.
            HideActivity();
        }
    }

    public async Task<T> ExecuteWithActivityAsync<T>(Func<Task<T>> operation, string message = null)
    {
        ShowActivity(message);
        try
        {
            return await operation();
        }
        finally
        {
            HideActivity();
        }
    }
}
