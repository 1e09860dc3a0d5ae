/*
 * Writes each formatted event to the console, colored by severity: Debug dark gray, Warn yellow,
 * Error red, and Info in the current console color. The lock keeps the color change, the write and
 * the reset of one event together, so concurrent events from this instance do not interleave or
 * take each other's color.
 */
using SharedLogging.Logging.Formatters;
using System;

namespace SharedLogging.Logging.Targets;

public sealed class ConsoleTarget : ITarget
{
    private readonly ILogEventFormatter _formatter;
    private readonly object _writerLock = new();

    public bool ShowSeverityColors { get; set; } = true;

    public ConsoleTarget() : this(new LogEventTextFormatter())
    {
    }

    public ConsoleTarget(ILogEventFormatter formatter)
    {
        _formatter = formatter;
    }

    public void Dispose()
    {
    }

    public void WriteEvent(LogEvent eventLog)
    {
        lock (_writerLock)
        {
            var textColor = ComputeForegroundColor(eventLog);
            if (textColor != null) Console.ForegroundColor = textColor.Value;
            Console.Write(_formatter.FormatMessage(eventLog));
            // The color is reset only when this target changed it, so Info events, or any event
            // with ShowSeverityColors off, leave the console color as it was.
            if (textColor != null) Console.ResetColor();
        }
    }

    private ConsoleColor? ComputeForegroundColor(LogEvent evt)
    {
        return ShowSeverityColors
            ? evt.Severity switch
            {
                ELogSeverity.Debug => ConsoleColor.DarkGray,
                ELogSeverity.Warn => ConsoleColor.Yellow,
                ELogSeverity.Error => ConsoleColor.Red,
                _ => (ConsoleColor?)null
            }
            : null;
    }
}
