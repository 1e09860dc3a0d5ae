/*
 * Extension methods on ILog that send messages at a chosen or fixed severity through ILog.Log. The
 * dump variants first build one string from a prefix and alternating keys and values with
 * LogHelpers.DumpKeyAndValuesToString. Each call uses the null-conditional operator, so with a
 * null logger nothing is logged and the dump string is never built.
 */
using System;

namespace SharedLogging.Abstractions.Extensions;

public static class ILogExt
{
    /// <summary>
    /// keysAndValues is read in pairs: key, value, key, value, and so on.
    /// </summary>
    public static void LogDebugDump(this ILog logger, string dumpPrefix, params object[] keysAndValues) => logger?.Log(ELogSeverity.Debug, LogHelpers.DumpKeyAndValuesToString(dumpPrefix, keysAndValues));

    public static void LogDump(this ILog logger, ELogSeverity severity, string dumpPrefix, params object[] keysAndValues) => logger?.Log(severity, LogHelpers.DumpKeyAndValuesToString(dumpPrefix, keysAndValues));

    /// <summary>
    /// The exception goes to the ILog overload as its own argument and is not part of the dumped
    /// text.
    /// </summary>
    public static void LogDump(this ILog logger, ELogSeverity severity, Exception exception, string dumpPrefix, params object[] keysAndValues) => logger?.Log(severity, exception, LogHelpers.DumpKeyAndValuesToString(dumpPrefix, keysAndValues));

    public static void LogErrorDump(this ILog logger, string dumpPrefix, params object[] keysAndValues) => logger?.Log(ELogSeverity.Error, LogHelpers.DumpKeyAndValuesToString(dumpPrefix, keysAndValues));

    public static void LogDebug(this ILog logger, string message) => logger?.Log(ELogSeverity.Debug, message);

    public static void LogDebug(this ILog logger, Exception exception, string message) => logger?.Log(ELogSeverity.Debug, exception, message);

    public static void LogError(this ILog logger, string message) => logger?.Log(ELogSeverity.Error, message);

    public static void LogError(this ILog logger, Exception exception, string message) => logger?.Log(ELogSeverity.Error, exception, message);
}
