/*
 * Logging extensions that obtain an ILoggerFactory through Environment.GetService and log under
 * category T; when no factory is returned nothing is logged.
 */
using Microsoft.Extensions.Logging;

namespace Elvavex.Helpers;

public static class LogHelper
{
    /// <summary>
    /// Mutable level used by every Debug call; setting it changes that level for the whole process.
    /// </summary>
    public static LogLevel DebugLogLevel = LogLevel.Information;

    public static void LogMessage<T>(this T target, LogLevel level, string? message = null, params object[] msgFormats)
        where T : class
    {
        var factory = Environment.GetService<ILoggerFactory>(null, false);
        if (factory != null)
        {
            var logger = factory.CreateLogger<T>();
            logger.Log(level, message, msgFormats);
        }
    }

    // DEBUG
    public static void Debug<T>(this T target, string message = null, params object[] msgFormats) where T : class => target.LogMessage(DebugLogLevel, message, msgFormats);

    // EXCEPTIONS
    public static void LogException<T>(this Exception exception, string message = null)
        where T : class
    {
        var factory = Environment.GetService<ILoggerFactory>(null, false);
        if (factory != null)
        {
            var logger = factory.CreateLogger<T>();
            // Without a message the exception's own message is the log text.
            logger.LogError(exception, message ?? exception.Message);
        }
    }
}
