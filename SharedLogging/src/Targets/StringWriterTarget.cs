/*
 * Appends each formatted event to a StringWriter supplied by the caller, who keeps ownership of
 * it; LogEventTextFormatter is used unless a formatter is given.
 */
using SharedLogging.Formatters;

namespace SharedLogging.Targets;

public sealed class StringWriterTarget : ITarget
{
    private readonly object _writerLock = new();
    private readonly ILogEventFormatter _formatter;
    private readonly StringWriter _stringWriter;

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
        // Do not dispose StringWriter.
        // You're not the owner, you'd better not disposing it.
    }

    public void WriteEvent(LogEvent eventLog)
    {
        // StringWriter is not thread-safe, so the lock serializes writes made through this target.
        lock (_writerLock)
        {
            _stringWriter.Write(_formatter.FormatMessage(eventLog));
        }
    }
}
