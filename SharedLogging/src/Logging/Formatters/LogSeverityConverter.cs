/*
 * Maps the logging library's severities to Serilog event levels, which the rolling file target
 * uses when it writes each event.
 */
using Serilog.Events;
using System;

namespace SharedLogging.Logging.Formatters;

public static class LogSeverityConverter
{
    /// <summary>
    /// Throws for severities other than the four named members.
    /// </summary>
    public static LogEventLevel ConvertToLogEventLevel(ELogSeverity eventSeverity)
    {
        // A severity with no arm here throws, and RollingFileTarget.WriteEvent calls this before
        // writing, so that event is never logged.
        return eventSeverity switch
        {
            ELogSeverity.Debug => LogEventLevel.Debug,
            ELogSeverity.Info => LogEventLevel.Information,
            ELogSeverity.Warn => LogEventLevel.Warning,
            ELogSeverity.Error => LogEventLevel.Error,
            _ => throw new NotImplementedException("Unexpected value for ELogSeverity")
        };
    }
}
