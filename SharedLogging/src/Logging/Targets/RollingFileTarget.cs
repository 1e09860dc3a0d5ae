/*
 * Writes events to a log file through a Serilog logger built at construction. Each event is
 * formatted here with the given formatter and then handed to an asynchronous file sink. The sink
 * rolls the file daily and whenever it reaches the size limit, and it deletes files older than the
 * retention day count. Disposing the target disposes the Serilog logger.
 */
using Serilog;
using SharedFilesLocation;
using SharedLogging.Logging.Formatters;
using System;
using System.Globalization;
using System.IO;

namespace SharedLogging.Logging.Targets;

public sealed class RollingFileTarget : ITarget
{
    public const int DefaultRollingLogFileMaxDayRetention = 30;
    /// <summary>
    /// 100 MiB: 104857600 = 100 × 1024 × 1024.
    /// </summary>
    private const int FileSizeLimit = 104857600;
    private readonly ILogEventFormatter _formatter;
    private readonly Serilog.Core.Logger _logger;
    private bool _alreadyDisposed;

    public RollingFileTarget(FileInfo fileInfo, int retainedFileMaxDayLimit, bool allowMultipleWritersOnLogFile)
        : this(fileInfo, new LogEventTextFormatter(), retainedFileMaxDayLimit, allowMultipleWritersOnLogFile)
    {
    }

    public RollingFileTarget(FileInfo fileInfo, int retainedFileMaxDayLimit) : this(
        fileInfo,
        new LogEventTextFormatter(),
        retainedFileMaxDayLimit,
        allowMultipleWritersOnLogFile: false
    )
    {
    }

    public RollingFileTarget(FileInfo fileInfo, ILogEventFormatter formatter, int retainedFileMaxDayLimit)
        : this(
            fileInfo,
            formatter,
            retainedFileMaxDayLimit,
            allowMultipleWritersOnLogFile: false
        )
    {
    }

    private RollingFileTarget(
        FileInfo fileInfo,
        ILogEventFormatter formatter,
        int retainedFileMaxDayLimit,
        bool allowMultipleWritersOnLogFile
    )
    {
        _formatter = formatter;
        // The logger passes Debug and above, and the sink adds no further level filter of its own.
        _logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext()
            .WriteTo.Async(a => a.File(
                path: fileInfo.FullName,
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                outputTemplate: "{Message}",
                formatProvider: CultureInfo.InvariantCulture,
                shared: allowMultipleWritersOnLogFile,
                fileSizeLimitBytes: FileSizeLimit,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: null,
                rollingInterval: RollingInterval.Day,
                retainedFileTimeLimit: TimeSpan.FromDays(retainedFileMaxDayLimit)
            )).CreateLogger();
    }

    public void WriteEvent(LogEvent eventLog)
    {
        var formattedMessage = _formatter.FormatMessage(eventLog);
        // The ":l" specifier writes the string literally without quotes, so the file receives
        // exactly the formatter's output.
        _logger.Write(LogSeverityConverter.ConvertToLogEventLevel(eventLog.Severity), "{0:l}", formattedMessage);
    }

    private void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls dispose the Serilog logger only once.
        if (!_alreadyDisposed)
        {
            if (disposing) _logger.Dispose();
            _alreadyDisposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
    }
}
