/*
 * Ignores the requested name and returns the one logger given at construction for every call.
 */
using SharedLogging.Abstractions;

namespace SharedLogging;

public sealed class SingleLoggerProvider : INamedLoggerProvider
{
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
