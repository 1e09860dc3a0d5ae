/*
 * Extension methods that join a prefix and alternating keys and values into one text with
 * LogHelpers.DumpKeyAndValuesToString and pass it to the logger's Log overload. A null logger
 * makes each call return without logging, so callers can hold an optional logger.
 */
using System;

namespace SharedLogging.Logging.Extensions;

public static class ILogExt
{
    /// <summary>
    /// Always logs at Debug severity.
    /// </summary>
    public static void LogDebugDump(this ILog logger, string dumpPrefix, params object[] keysAndValues)
    {
        if (logger == null) return;
        logger.Log(ELogSeverity.Debug, LogHelpers.DumpKeyAndValuesToString(dumpPrefix, keysAndValues));
    }

    public static void LogDump(this ILog logger, ELogSeverity severity, string dumpPrefix, params object[] keysAndValues)
    {
        if (logger == null) return;
        logger.Log(severity, LogHelpers.DumpKeyAndValuesToString(dumpPrefix, keysAndValues));
    }

    public static void LogDump(
        this ILog logger, ELogSeverity severity, Exception exception, string dumpPrefix,
        params object[] keysAndValues
    )
    {
        if (logger == null) return;
        logger.Log(severity, exception, LogHelpers.DumpKeyAndValuesToString(dumpPrefix, keysAndValues));
    }
}
