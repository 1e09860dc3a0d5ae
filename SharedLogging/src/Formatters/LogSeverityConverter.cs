namespace SharedLogging.Formatters;

internal static class LogSeverityConverter
{
    /// <summary>
    /// Throws for any severity besides these five, so a new severity needs a case here too.
    /// </summary>
    public static Serilog.Events.LogEventLevel ConvertToLogEventLevel(SharedLogging.Abstractions.ELogSeverity eventSeverity) => eventSeverity switch
    {
        SharedLogging.Abstractions.ELogSeverity.Debug => Serilog.Events.LogEventLevel.Debug,
        SharedLogging.Abstractions.ELogSeverity.Info => Serilog.Events.LogEventLevel.Information,
        SharedLogging.Abstractions.ELogSeverity.Warn => Serilog.Events.LogEventLevel.Warning,
        SharedLogging.Abstractions.ELogSeverity.Error => Serilog.Events.LogEventLevel.Error,
        SharedLogging.Abstractions.ELogSeverity.Fatal => Serilog.Events.LogEventLevel.Fatal,
        _ => throw new System.NotImplementedException("Unexpected value for ELogSeverity"),
    };

}
