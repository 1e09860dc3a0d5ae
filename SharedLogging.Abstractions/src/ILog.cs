/*
 * Logger contract: messages are objects tagged with a severity, with an optional exception, plus
 * format variants that can take an IFormatProvider. Info and Error have default bodies that call
 * Log.
 */
using System;

namespace SharedLogging.Abstractions;

/// <summary>
/// Defines logger contract
/// </summary>
public interface ILog
{
    void Log(ELogSeverity severity, object message);

    void Log(ELogSeverity severity, Exception exception, object message);

    void LogFormat(ELogSeverity severity, string format, params object[] args);

    void LogFormat(ELogSeverity severity, Exception exception, string format, params object[] args);

    void LogFormat(ELogSeverity severity, IFormatProvider formatProvider, string format, params object[] args);

    void LogFormat(ELogSeverity severity, IFormatProvider formatProvider, Exception exception, string format, params object[] args);

    /// <summary>
    /// Implementers get this default unless they override it.
    /// </summary>
    void Info(object message) => Log(ELogSeverity.Info, message);

    void Error(Exception exception, object message) => Log(ELogSeverity.Error, exception, message);
};
