/*
 * Hands out one logger per name and sends every event those loggers produce to all the targets
 * given at construction, in the order given. It owns those targets and disposes them when it is
 * disposed.
 */
using SharedLogging.Abstractions;
using SharedLogging.Targets;

namespace SharedLogging;

public class LogManager : INamedLoggerProvider, IDisposable
{
    private readonly IList<ITarget> _targets;
    private bool _alreadyDisposed;
    private readonly Dictionary<string, ILog> _loggers = new();

    public LogManager(params ITarget[] targets)
    {
        _targets = targets;
    }

    /// <summary>
    /// Lookup and insert happen under one lock, so concurrent callers asking for the same name get
    /// the same instance; names are matched case-sensitively.
    /// </summary>
    public ILog GetLogger(string name)
    {
        lock (_loggers)
        {
            if (!_loggers.TryGetValue(name, out var logger))
            {
                logger = new LoggerImpl(this, name);
                _loggers.Add(name, logger);
            }

            return logger;
        }
    }

    private void WriteToTargets(LogEvent evt)
    {
        // An exception from a target propagates to the caller, and the targets after it do not
        // receive the event.
        foreach (var target in _targets)
        {
            target.WriteEvent(evt);
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        // The flag makes a second Dispose a no-op, so targets are disposed at most once.
        if (!_alreadyDisposed)
        {
            if (disposing)
            {
                foreach (var target in _targets)
                {
                    target.Dispose();
                }
            }
            _alreadyDisposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    private class LoggerImpl : BaseLogger
    {
        private readonly LogManager _manager;

        public LoggerImpl(LogManager manager, string sourceName) : base(sourceName)
        {
            _manager = manager;
        }

        protected override void WriteToTargets(LogEvent evt)
        {
            _manager.WriteToTargets(evt);
        }
    }
}
