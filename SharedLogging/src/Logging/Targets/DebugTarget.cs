/*
 * Implements the target contract around a formatter that is supplied at construction or defaults
 * to the text formatter; disposing releases nothing.
 */
using SharedLogging.Logging.Formatters;

namespace SharedLogging.Logging.Targets;

public sealed class DebugTarget : ITarget
{
    private readonly ILogEventFormatter _formatter;

    public DebugTarget() : this(new LogEventTextFormatter())
    {
    }

    public DebugTarget(ILogEventFormatter formatter)
    {
        _formatter = formatter;
    }

    public void Dispose()
    {
    }

    public void WriteEvent(LogEvent eventLog)
    {
    }
}
