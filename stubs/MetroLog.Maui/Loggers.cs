// Stand-in for the MetroLog.Maui and MetroLog.MicrosoftExtensions packages (not served here),
// written from the app's callers: two Microsoft.Extensions.Logging providers, one appending to a
// daily file in a folder and one keeping the last lines in memory for LogController to read.
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using MetroLog;

namespace MetroLog
{
    public class StreamingFileLoggerOptions
    {
        /// <summary>Log files older than this many days are deleted when the logger starts.</summary>
        public int RetainDays { get; set; } = 7;
        public string FolderPath { get; set; } = Path.Combine(Path.GetTempPath(), "logs");
    }

    public class InMemoryLoggerOptions
    {
        public int MaxLines { get; set; } = 1024;
        public LogLevel MinLevel { get; set; } = LogLevel.Information;
        public LogLevel MaxLevel { get; set; } = LogLevel.Critical;
    }

    sealed class LineLogger(string category, Func<LogLevel, bool> enabled, Action<string> write) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && enabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}|{logLevel}|{category}|{formatter(state, exception)}{(exception == null ? "" : " --> " + exception)}");
        }
    }

    sealed class FileLoggerProvider : ILoggerProvider
    {
        readonly StreamingFileLoggerOptions _options;
        static readonly object Gate = new();

        public FileLoggerProvider(StreamingFileLoggerOptions options)
        {
            _options = options;
            Directory.CreateDirectory(options.FolderPath);
            foreach (var file in Directory.GetFiles(options.FolderPath, "Log-*.log"))
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-options.RetainDays))
                    File.Delete(file);
        }

        public ILogger CreateLogger(string categoryName) => new LineLogger(categoryName, _ => true, line =>
        {
            lock (Gate)
                File.AppendAllText(Path.Combine(_options.FolderPath, $"Log-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
        });

        public void Dispose() { }
    }

    sealed class InMemoryLoggerProvider(InMemoryLoggerOptions options) : ILoggerProvider
    {
        /// <summary>The lines of the last in-memory logger made; null until one is added.</summary>
        internal static ConcurrentQueue<string>? Lines;

        readonly ConcurrentQueue<string> _lines = Lines = new();

        public ILogger CreateLogger(string categoryName) => new LineLogger(categoryName, l => l >= options.MinLevel && l <= options.MaxLevel, line =>
        {
            _lines.Enqueue(line);
            while (_lines.Count > options.MaxLines)
                _lines.TryDequeue(out _);
        });

        public void Dispose() { }
    }
}

namespace MetroLog.MicrosoftExtensions
{
    public static class LoggingBuilderExtensions
    {
        public static ILoggingBuilder AddStreamingFileLogger(this ILoggingBuilder builder, Action<StreamingFileLoggerOptions> configure)
        {
            var options = new StreamingFileLoggerOptions();
            configure(options);
            return builder.AddProvider(new FileLoggerProvider(options));
        }

        public static ILoggingBuilder AddInMemoryLogger(this ILoggingBuilder builder, Action<InMemoryLoggerOptions> configure)
        {
            var options = new InMemoryLoggerOptions();
            configure(options);
            return builder.AddProvider(new InMemoryLoggerProvider(options));
        }
    }
}

namespace MetroLog.Maui
{
    /// <summary>Reads the lines the in-memory logger keeps.</summary>
    public class LogController
    {
        public bool CanGetLogsString => InMemoryLoggerProvider.Lines != null;

        public Task<List<string>> GetLogList() => Task.FromResult(InMemoryLoggerProvider.Lines?.ToList() ?? []);
    }
}
