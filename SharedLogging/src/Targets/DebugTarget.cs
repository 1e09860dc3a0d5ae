/*
 * ITarget holding a formatter chosen at construction, defaulting to LogEventTextFormatter, with a
 * Dispose that releases nothing.
 */
using SharedLogging.Abstractions;
using SharedLogging.Formatters;

namespace SharedLogging.Targets;

public sealed class DebugTarget : ITarget
{
    private readonly ILogEventFormatter _formatter;

    public DebugTarget()
    {
        _formatter = new LogEventTextFormatter();
    }

    public DebugTarget(ILogEventFormatter formatter)
    {
        _formatter = formatter;
    }

    public void Dispose()
    {
        // Nothing to do
    }

    public void WriteEvent(LogEvent eventLog)
    {
    }
}
