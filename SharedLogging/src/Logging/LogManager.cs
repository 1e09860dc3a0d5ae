/*
 * Hands out one shared logger per name and sends every event those loggers produce to the targets
 * given at construction. GetLogger caches loggers under a lock, so repeated calls with the same
 * name return the same instance. Each logger keeps a reference to its manager and forwards events
 * to it. The first Dispose call disposes the targets.
 */
using System;
using System.Collections.Generic;
using SharedLogging.Logging.Targets;

namespace SharedLogging.Logging;

/// <summary>
/// A single log manager to hold all the loggers
/// </summary>
public class LogManager : INamedLoggerProvider, IDisposable
{
    private readonly Dictionary<string, ILog> _loggers = new Dictionary<string, ILog>();
    private readonly IList<ITarget> _targets;
    private bool _alreadyDisposed;

    public LogManager(params ITarget[] targets)
    {
        // Calling the constructor with no targets gives an empty array, so events are accepted but
        // written nowhere.
        _targets = targets;
    }

    public ILog GetLogger(string name)
    {
        lock (_loggers)
        {
            // Name lookup uses the dictionary's default ordinal comparison, so "App" and "app" get
            // separate loggers.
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
        foreach (var target in _targets)
        {
            // Targets receive each event in the order passed to the constructor.
            target.WriteEvent(evt);
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_alreadyDisposed)
        {
            if (disposing)
            {
                // Dispose managed resources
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
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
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
            // Nested, so it can reach the manager's private method.
            _manager.WriteToTargets(evt);
        }
    }
}
