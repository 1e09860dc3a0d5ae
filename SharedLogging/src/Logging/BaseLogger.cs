/*
 * Turns each logging call into a LogEvent stamped with the source name given at construction and
 * passes it to the subclass's WriteToTargets. The Log overloads convert the message object to text
 * at once and leave Parameters null. The LogFormat overloads keep the format string and its
 * arguments unformatted, so a formatter does the formatting later.
 */
using System;

namespace SharedLogging.Logging;

internal abstract class BaseLogger : ILog
{
    private readonly string _sourceName;

    protected BaseLogger(
        string sourceName
    )
    {
        _sourceName = sourceName;
    }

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
            Exception = exception, Message = message.ToString() ?? string.Empty
        });
    }

    /// <summary>
    /// Parameters is set even when no arguments are passed, because params gives an empty array.
    /// The text therefore still goes through composite formatting, and literal braces must be
    /// doubled.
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
            Exception = exception, Message = format,
            Parameters = args
        });
    }

    public void LogFormat(
        ELogSeverity severity,
        IFormatProvider formatProvider,
        Exception exception,
        string format,
        params object[] args
    )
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
    /// Runs synchronously on the caller's thread once per event; each subclass decides which
    /// targets receive it.
    /// </summary>
    protected abstract void WriteToTargets(LogEvent evt);
}
