using SharedLogging.Formatters;

namespace SharedLogging.Targets;

/// <summary>
/// Writes to a caller-owned StreamWriter without locking or flushing; the caller handles both.
/// </summary>
public sealed class StreamWriterTarget : ITarget
{
    private readonly StreamWriter _streamWriter;
    private readonly ILogEventFormatter _formatter = new LogEventTextFormatter();

    public StreamWriterTarget(StreamWriter streamWriter)
    {
        _streamWriter = streamWriter;
    }

    public void Dispose()
    {
        // Do not dispose streamWriter.
        // You're not its owner, you'd better not disposing it.
    }

    public void WriteEvent(LogEvent eventLog)
    {
        _streamWriter.Write(_formatter.FormatMessage(eventLog));
    }
}
