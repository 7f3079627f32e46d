using System;
using System.Threading.Tasks;

using RC600_Editor.Classes;
using static RC600_Editor.Classes.NotifyMessageLevel;

namespace RC600_Editor.Services;

/// <summary>
/// Concrete implementation of INotificationService for sending notifications and alerts.
/// Wraps existing CommonObjectService methods and uses IDialogService for alerts.
/// </summary>
public class NotificationService : INotificationService
{
    private readonly IDialogService _dialogService;

    /// <summary>
    /// Event raised when a notification is sent.
    /// Subscribers can use this to display in-app notifications or toasts.
    /// </summary>
    public event EventHandler<NotificationEventArgs>? NotificationSent;

    /// <summary>
    /// Creates a new NotificationService with the specified IDialogService for alert handling.
    /// </summary>
    public NotificationService(IDialogService dialogService)
    {
        _dialogService = dialogService;
    }

    /// <summary>
    /// Sends a notification message at the specified level.
    /// Wraps CommonObjectService.LogMessage and raises NotificationSent event.
    /// </summary>
    public void SendNotificationMessage(NotifyMessageLevel messageLevel, string message, Exception? exception = null)
    {
        // Always log the message through CommonObjectService
        CommonObjectService.LogMessage(messageLevel, message, exception);

        // Raise event for subscribers
        NotificationSent?.Invoke(this, new NotificationEventArgs(messageLevel, message, exception));

        // Show an alert for errors that carry an exception
        if (messageLevel == Error && exception != null)
        {
            // The alert runs on a thread-pool task and is not awaited, so this returns at once and
            // any dialog error is not seen by the caller.
            System.Threading.Tasks.Task.Run(async () =>
            {
                await _dialogService.DisplayAlert("Error", message, "OK");
            });
        }
    }

    /// <summary>
    /// Sends a demo mode notification indicating a feature is disabled.
    /// </summary>
    public void SendDemoNotificationMessage(string operation)
    {
        var message = $"{operation} disabled in demo mode. Please purchase a license to enable this feature.";
        // Demo messages go out as warnings, so they never trigger the error alert.
        SendNotificationMessage(Warning, message);
    }

    /// <summary>
    /// Shows a platform-native alert dialog with the specified title and message.
    /// </summary>
    public void SendNotificationAlert(string title, string message)
    {
        // Log the info message
        SendNotificationMessage(Information, $"{title}: {message}");

        // Actually show the alert to the user
        System.Threading.Tasks.Task.Run(async () =>
        {
            await _dialogService.DisplayAlert(title, message, "OK");
        });
    }
}

/// <summary>
/// Event arguments for notification events.
/// </summary>
public class NotificationEventArgs : EventArgs
{
    public NotifyMessageLevel Level { get; }
    public string Message { get; }
    public Exception? Exception { get; }
    public DateTime Timestamp { get; }

    public NotificationEventArgs(NotifyMessageLevel level, string message, Exception? exception = null)
    {
        Level = level;
        Message = message;
        Exception = exception;
        // Timestamp is set when the arguments are built, which is just after the message is
        // logged.
        Timestamp = DateTime.Now;
    }
}
