using RC600_Editor.Classes;

namespace RC600_Editor.EventClasses;

/// <summary>
/// A message a file or drive logs, with its level and optional exception.
/// </summary>
public class LogEventArgs(NotifyMessageLevel level, string message, Exception? exception = null) : EventArgs
{
    public NotifyMessageLevel Level { get; } = level;
    public string Message { get; } = message;
    public Exception? Exception { get; } = exception;
}
