/*
 * Turns one LogEvent into the complete text that a target writes.
 */
namespace SharedLogging.Logging;

public interface ILogEventFormatter
{
    string FormatMessage(LogEvent evt);
}
