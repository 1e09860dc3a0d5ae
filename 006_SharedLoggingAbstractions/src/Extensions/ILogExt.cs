using System;

namespace SharedLogging.Abstractions.Extensions;

public static class ILogExt
{
    /// <summary>
    /// A null logger makes these helpers a no-op, though the dump string is still built before the
    /// call.
    /// </summary>
    public static void LogDebugDump(this ILog logger, string dumpPrefix, params object[] keysAndValues) => logger?.Log(ELogSeverity.Debug, LogHelpers.DumpKeyAndValuesToString(dumpPrefix, keysAndValues));

    public static void LogDump(this ILog logger, ELogSeverity severity, string dumpPrefix, params object[] keysAndValues) => logger?.Log(severity, LogHelpers.DumpKeyAndValuesToString(dumpPrefix, keysAndValues));

    /// <summary>
    /// Keys and values alternate: even positions are keys, odd positions are values.
    /// </summary>
    public static void LogDump(this ILog logger, ELogSeverity severity, Exception exception, string dumpPrefix, params object[] keysAndValues) => logger?.Log(severity, exception, LogHelpers.DumpKeyAndValuesToString(dumpPrefix, keysAndValues));
}
