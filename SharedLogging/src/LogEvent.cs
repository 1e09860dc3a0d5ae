/*
 * Carries one logging call to the targets; when Parameters is set, Message is a format string
 * still to be filled in with them, using FormatProvider if one is given.
 */
using SharedLogging.Abstractions;

namespace SharedLogging;

public class LogEvent
{
    public required ELogSeverity Severity { get; init; }
    public required string SourceName { get; init; }
    public required string Message { get; init; }
    public object[]? Parameters { get; set; }
    public IFormatProvider? FormatProvider { get; set; }
    public Exception? Exception { get; set; }
}
