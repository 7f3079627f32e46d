namespace RC600_Editor.Classes;

/// <summary>
/// How serious a notification is; Error with an exception also pops an alert.
/// </summary>
public enum NotifyMessageLevel
{
    Information,
    Warning,
    Error
}
