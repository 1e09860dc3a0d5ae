/*
 * A destination for log events; it is disposable so that a target can release any output it owns.
 */
using System;

namespace SharedLogging.Logging.Targets;

public interface ITarget : IDisposable
{
    void WriteEvent(LogEvent eventLog);
}
