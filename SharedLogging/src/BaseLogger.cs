/*
 * Turns every logging call into one LogEvent stamped with the source name given at construction,
 * then passes it to WriteToTargets, which each subclass implements to decide where events go. The
 * plain overloads turn the message into text at once. The format overloads keep the format string
 * and arguments apart, so formatting is left to whatever formatter a target uses.
 */
using SharedLogging.Abstractions;

namespace SharedLogging;

internal abstract class BaseLogger : ILog
{
    private readonly string _sourceName;

    protected BaseLogger(string sourceName)
    {
        _sourceName = sourceName;
    }

    /// <summary>
    /// A message whose ToString returns null is stored as an empty string, so the required Message
    /// is never null here.
    /// </summary>
    public void Log(ELogSeverity severity, object message)
    {
        WriteToTargets(new LogEvent
        {
            SourceName = _sourceName,
            Severity = severity,
            Message = message.ToString() ?? string.Empty
        });
    }

    public void Log(ELogSeverity severity, Exception exception, object message)
    {
        WriteToTargets(new LogEvent
        {
            SourceName = _sourceName,
            Severity = severity,
            Exception = exception,
            Message = message.ToString() ?? string.Empty
        });
    }

    /// <summary>
    /// Message holds the unformatted format string and Parameters the arguments; for example, "{0}
    /// items" with args [3] is stored as is, not as "3 items".
    /// </summary>
    public void LogFormat(ELogSeverity severity, string format, params object[] args)
    {
        WriteToTargets(new LogEvent
        {
            SourceName = _sourceName,
            Severity = severity,
            Message = format,
            Parameters = args
        });
    }

    public void LogFormat(ELogSeverity severity, IFormatProvider formatProvider, string format, params object[] args)
    {
        WriteToTargets(new LogEvent
        {
            SourceName = _sourceName,
            Severity = severity,
            FormatProvider = formatProvider,
            Message = format,
            Parameters = args
        });
    }

    public void LogFormat(ELogSeverity severity, Exception exception, string format, params object[] args)
    {
        WriteToTargets(new LogEvent
        {
            SourceName = _sourceName,
            Severity = severity,
            Exception = exception,
            Message = format,
            Parameters = args
        });
    }

    public void LogFormat(ELogSeverity severity, IFormatProvider formatProvider, Exception exception, string format,
        params object[] args)
    {
        WriteToTargets(new LogEvent
        {
            SourceName = _sourceName,
            Severity = severity,
            FormatProvider = formatProvider,
            Exception = exception,
            Message = format,
            Parameters = args
        });
    }

    /// <summary>
    /// Called once per logging call with a freshly built event; implementations decide where it is
    /// delivered.
    /// </summary>
    protected abstract void WriteToTargets(LogEvent evt);
}
