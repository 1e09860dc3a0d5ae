namespace SharedLogging.Abstractions;

/// <summary>
/// Severity levels
/// </summary>
public enum ELogSeverity
{
    /// <summary>
    /// Values rise with severity, so they can be compared to filter by a minimum level.
    /// </summary>
    Debug = 0,
    Info = 1,
    Warn = 2,
    Error = 3,
    Fatal = 4,
};
