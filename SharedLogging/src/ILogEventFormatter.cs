namespace SharedLogging;

/// <summary>
/// Interface for formatting a log event.
/// </summary>
public interface ILogEventFormatter
{
    /// <summary>
    /// Format a log event.
    /// </summary>
    /// <param name="evt">The event to format</param>
    /// <returns>A formatted message</returns>
    public string FormatMessage(LogEvent evt);
}
