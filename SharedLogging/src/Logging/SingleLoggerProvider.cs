namespace SharedLogging.Logging;

/// <summary>
///     A log provider that always returns the same instance of the logger, regardless of the name.
/// </summary>
public sealed class SingleLoggerProvider : INamedLoggerProvider
{
    /// <summary>
    /// Returned for every name, so all callers share one logger and one source name.
    /// </summary>
    private readonly ILog _logger;

    public SingleLoggerProvider(ILog logger)
    {
        _logger = logger;
    }

    public ILog GetLogger(string name)
    {
        return _logger;
    }
}
