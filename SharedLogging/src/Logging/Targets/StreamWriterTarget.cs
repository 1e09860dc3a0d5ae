/*
 * Writes each event, formatted by its own text formatter, to a StreamWriter supplied by the
 * caller. Dispose leaves the writer untouched, so the caller owns it and must flush and close it.
 */
using SharedLogging.Logging.Formatters;
using System.IO;

namespace SharedLogging.Logging.Targets;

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
    }

    public void WriteEvent(LogEvent eventLog)
    {
        _streamWriter.Write(_formatter.FormatMessage(eventLog));
    }
}
