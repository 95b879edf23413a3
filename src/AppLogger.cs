/*
 * Holds one shared logger factory, created once, that sends Debug-level and higher messages only
 * to the UI logger provider.
 */
using Microsoft.Extensions.Logging;

namespace GalmeVik
{
    public static class AppLogger
    {
        public static ILoggerFactory Factory { get; } = LoggerFactory.Create(builder =>
        {
            // Clearing first means the UI provider added next is the sole destination for log
            // output.
            builder.ClearProviders();
            builder.AddProvider(new Logger.UiLoggerProvider());
            builder.SetMinimumLevel(LogLevel.Debug);
        });
    }
}
