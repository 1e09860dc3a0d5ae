/*
 * Severity levels, numbered upward from Debug to Error.
 */
namespace SharedLogging.Logging;

public enum ELogSeverity
{
    Debug = 0,
    Info = 1,
    Warn = 2,
    Error = 3
}
