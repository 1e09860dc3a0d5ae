/*
 * Appends formatted events to a StringWriter supplied by the caller, so log text can be collected
 * in memory. Dispose leaves the writer to the caller.
 */
using SharedLogging.Logging.Formatters;
using System.IO;

namespace SharedLogging.Logging.Targets;

public sealed class StringWriterTarget : ITarget
{
    private readonly ILogEventFormatter _formatter;
    private readonly StringWriter _stringWriter;
    private readonly object _writerLock = new();

    public StringWriterTarget(StringWriter stringWriter) : this(stringWriter, new LogEventTextFormatter())
    {
    }

    public StringWriterTarget(StringWriter stringWriter, ILogEventFormatter formatter)
    {
        _formatter = formatter;
        _stringWriter = stringWriter;
    }

    public void Dispose()
    {
    }

    public void WriteEvent(LogEvent eventLog)
    {
        // The lock serializes writes made through this target only; other code writing to the same
        // StringWriter does not take it.
        lock (_writerLock)
        {
            _stringWriter.Write(_formatter.FormatMessage(eventLog));
        }
    }
}
