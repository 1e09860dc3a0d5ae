namespace SharedLogging.Targets;

/// <summary>
/// Interface for targets where to write log events.
/// </summary>
public interface ITarget : IDisposable
{
    /// <summary>
    /// Write an event.
    /// </summary>
    /// <param name="eventLog">The event to write.</param>
    public void WriteEvent(LogEvent eventLog);
}
