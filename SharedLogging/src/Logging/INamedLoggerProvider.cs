namespace SharedLogging.Logging;

/// <summary>
///     INamedLoggerProvider is used to obtain instances of ILog.
/// </summary>
public interface INamedLoggerProvider
{
    /// <summary>
    /// The name may be ignored by an implementation.
    /// </summary>
    ILog GetLogger(string name);
}
