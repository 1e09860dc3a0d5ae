/*
 * Writes each formatted event to the console, colored by severity: warnings yellow, errors red and
 * debug dark gray. Other severities keep the current color, and nothing is colored when
 * ShowSeverityColors is false.
 */
using SharedLogging.Abstractions;
using SharedLogging.Formatters;

namespace SharedLogging.Targets;

public sealed class ConsoleTarget : ITarget
{
    /// <summary>
    /// Defaults to LogEventTextFormatter when no formatter is given.
    /// </summary>
    private readonly ILogEventFormatter _formatter;
    private readonly object _writerLock = new();

    public bool ShowSeverityColors { get; set; } = true;

    public ConsoleTarget()
    {
        _formatter = new LogEventTextFormatter();
    }

    public ConsoleTarget(ILogEventFormatter formatter)
    {
        _formatter = formatter;
    }

    public void Dispose()
    {
        // Nothing to do
    }

    public void WriteEvent(LogEvent eventLog)
    {
        // The lock keeps the color change, write and reset of one event together, so events from
        // this target do not take each other's color.
        lock (_writerLock)
        {
            // Null means no color is set and no reset is done.
            var textColor = ComputeForegroundColor(eventLog);

            if (textColor is not null)
                Console.ForegroundColor = textColor.Value;

            Console.Write(_formatter.FormatMessage(eventLog));

            if (textColor is not null)
                Console.ResetColor();
        }
    }

    private ConsoleColor? ComputeForegroundColor(LogEvent evt)
    {
        return ShowSeverityColors
            ? evt.Severity switch
            {
                ELogSeverity.Warn => ConsoleColor.Yellow,
                ELogSeverity.Error => ConsoleColor.Red,
                ELogSeverity.Debug => ConsoleColor.DarkGray,
                _ => default(ConsoleColor?)
            }
            : default;
    }
}
