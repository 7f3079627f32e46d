using MetroLog;
using MetroLog.Maui;

namespace RC600_Editor.Services;

/// <summary>
/// App-weiter Logger/LogCreator für alle Seiten / Services.
/// </summary>
public static class LoggingServices
{
    public static LogCreator? LogCreator { get; set; }

    /// <summary>
    /// Returns null until LogCreator has been assigned, so callers must handle a missing logger.
    /// </summary>
    public static ILogger<T>? CreateLogger<T>()
    {
        return LogCreator?.CreateLogger<T>();
    }
}
