/*
 * The logging contract: Log overloads take a message object, and LogFormat overloads take a
 * composite format string with arguments, each optionally with an exception and a format provider.
 */
using System;

namespace SharedLogging.Logging;

public interface ILog
{
    void Log(ELogSeverity severity, object message);
    void Log(ELogSeverity severity, Exception exception, object message);
    void LogFormat(ELogSeverity severity, string format, params object[] args);
    void LogFormat(ELogSeverity severity, Exception exception, string format, params object[] args);
    void LogFormat(ELogSeverity severity, IFormatProvider formatProvider, string format, params object[] args);
    void LogFormat(ELogSeverity severity, IFormatProvider formatProvider, Exception exception, string format, params object[] args);
}
