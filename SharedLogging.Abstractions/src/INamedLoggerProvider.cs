namespace SharedLogging.Abstractions;

/// <summary>
/// Defines logger factory contract
/// </summary>
public interface INamedLoggerProvider
{
    /// <summary>
    /// Implementations decide whether the same name returns the same logger.
    /// </summary>
    ILog GetLogger(string name);
};
