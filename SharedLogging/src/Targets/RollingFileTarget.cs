/*
 * Writes each event, already turned into text by its formatter, to a Serilog file sink behind an
 * async wrapper. The file rolls daily and at 100 MiB, and files older than the given number of
 * days are deleted.
 */
using Serilog;
using SharedLogging.Formatters;
using System.Globalization;

namespace SharedLogging.Targets;

public sealed class RollingFileTarget : ITarget
{
    private readonly ILogEventFormatter _formatter;
    private readonly Serilog.Core.Logger _logger;
    private bool _alreadyDisposed;

    /// <summary>
    /// Also used by RollingFileHelper to decide how many older files to keep.
    /// </summary>
    public const int DefaultRollingLogFileMaxDayRetention = 30;
    private const int FileSizeLimit = 104857600; // 100MB

    public RollingFileTarget(FileInfo fileInfo, int retainedFileMaxDayLimit, bool allowMultipleWritersOnLogFile) 
        : this(fileInfo, new LogEventTextFormatter(), retainedFileMaxDayLimit, allowMultipleWritersOnLogFile)
    {
    }
    
    public RollingFileTarget(FileInfo logFile, int daysToRetain)
        : this(logFile, new LogEventTextFormatter(), daysToRetain, false)
    {
    }

    public RollingFileTarget(FileInfo fileInfo, ILogEventFormatter formatter, int retainedFileMaxDayLimit)
        : this(fileInfo, formatter, retainedFileMaxDayLimit, false)
    {
    }
    
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0037:Use inferred member name", Justification = "For readability")]
    private RollingFileTarget(FileInfo fileInfo, ILogEventFormatter formatter, int retainedFileMaxDayLimit, bool allowMultipleWritersOnLogFile)
    {
        _formatter = formatter;
        // The logger minimum of Debug filters out Verbose events before they reach the sink;
        // shared lets several processes write the same file.
        _logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext()
            .WriteTo.Async(
                config => config.File(path: fileInfo.FullName,
                    shared: allowMultipleWritersOnLogFile,
                    retainedFileTimeLimit: TimeSpan.FromDays(retainedFileMaxDayLimit),
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                    outputTemplate: "{Message}",
                    formatProvider: CultureInfo.InvariantCulture,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: null, // No count limit: 'retainedFileTimeLimit' alone decides, so files rolled on size within the retention are kept.
                    fileSizeLimitBytes: FileSizeLimit,
                    rollOnFileSizeLimit: true))
            .CreateLogger();
    }

    public void WriteEvent(LogEvent eventLog)
    {
        var message = _formatter.FormatMessage(eventLog);
        // The text is the only argument of "{0:l}" and is written through the "{Message}"
        // template, so it lands in the file literally, without quotes or extra fields.
        _logger.Write(LogSeverityConverter.ConvertToLogEventLevel(eventLog.Severity), "{0:l}", message);
    }

    private void Dispose(bool disposing)
    {
        if (!_alreadyDisposed)
        {
            if (disposing)
            {
                // Disposing the Serilog logger flushes events still queued in the async wrapper
                // and closes the file.
                _logger.Dispose();
            }

            _alreadyDisposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
    }
}
