/*
 * Carries one logging call to the targets: severity, source and message must be set at creation,
 * while arguments, provider and exception are optional. A null Parameters marks the message as
 * literal text.
 */
using System;

namespace SharedLogging.Logging;

public class LogEvent
{
    public required ELogSeverity Severity { get; init; }
    public required string SourceName { get; init; }
    public required string Message { get; init; }

    public object[] Parameters { get; set; }
    public IFormatProvider FormatProvider { get; set; }
    public Exception Exception { get; set; }
}
