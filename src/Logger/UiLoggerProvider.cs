using GalmeVik.Data.Repositories;
using Microsoft.Extensions.Logging;

namespace GalmeVik.Logger;

/// <summary>
/// Formats each entry as the live log shows it - <c>[yyyy-MM-dd HH:mm:ss] [Level] → message</c>,
/// the exception after it - and hands it to <see cref="LogSink"/>, and to
/// <see cref="FileLogWriter"/> while log files are switched on.
/// </summary>
public sealed class UiLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new UiLogger();

    public void Dispose() { }

    private sealed class UiLogger : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " + $"[{logLevel}]".PadRight(13) + " → " + formatter(state, exception);
            if (exception != null)
                line += Environment.NewLine + exception;

            LogSink.Logs.Add(line);
            if (SettingsStore.WriteLogFiles)
                FileLogWriter.Write(line);
        }
    }
}
