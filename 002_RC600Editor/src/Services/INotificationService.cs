/*
 * Notification contract: level-tagged messages with an optional exception, plus demo and alert
 * messages; MainViewModel shows each NotificationSent message.
 */
using RC600_Editor.Classes;

namespace RC600_Editor.Services;

public interface INotificationService
{
    event EventHandler<NotificationEventArgs>? NotificationSent;
    void SendNotificationMessage(NotifyMessageLevel messageLevel, string message, Exception? exception = null);
    void SendDemoNotificationMessage(string operation);
    void SendNotificationAlert(string title, string message);
}
