/*
 * Builds the text of one event: an optional bracketed timestamp, severity tag and source name,
 * then the message, a newline, and the formatted exception if there is one. A message with
 * arguments goes through composite formatting. If that throws, a second entry at Error severity is
 * appended, produced by calling FormatMessage again; it describes the message, each argument and
 * the formatting exception.
 */
using System;
using System.Globalization;
using System.Text;

namespace SharedLogging.Logging.Formatters;

public class LogEventTextFormatter : ILogEventFormatter
{
    public bool ShowSeverity { get; set; } = true;
    public bool ShowDateTime { get; set; } = true;
    /// <summary>
    /// A custom DateTime pattern, applied with the invariant culture.
    /// </summary>
    public string DateTimeFormat { get; set; } = "yyyy-MM-dd HH:mm:ss.fff";
    public bool ShowLoggerName { get; set; } = true;

    public string FormatMessage(LogEvent evt)
    {
        var result = new StringBuilder();

        if (ShowDateTime)
        {
            result.Append('[');
            // The timestamp is local time taken when the event is formatted, because LogEvent
            // carries no time of its own.
            result.Append(DateTime.Now.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
            result.Append("] ");
        }

        if (ShowSeverity)
        {
            switch (evt.Severity) //To avoid string allocations affecting Garbage Collection
            {
                case ELogSeverity.Debug:
                    result.Append("[DEBUG] ");
                    break;
                case ELogSeverity.Info:
                    // The shorter tags get an extra space so that messages start in the same
                    // column for all four severities.
                    result.Append("[INFO]  ");
                    break;
                case ELogSeverity.Warn:
                    result.Append("[WARN]  ");
                    break;
                case ELogSeverity.Error:
                    result.Append("[ERROR] ");
                    break;

                // Reached only for values outside the declared members; such a value prints as its
                // enum text, which is its number.
                default:
                    result.Append('[');
                    result.Append(evt.Severity.ToString().ToUpperInvariant());
                    result.Append("] ");
                    break;
            }
        }

        if (ShowLoggerName && !string.IsNullOrEmpty(evt.SourceName))
        {
            result.Append('[');
            result.Append(evt.SourceName);
            result.Append("] ");
        }

        Exception formattingException = null;

        // Parameters decides the mode. When it is non-null, the message is a composite format
        // applied with the event's provider, or the invariant culture if none is set. When it is
        // null, the message is written verbatim.
        if (evt.Parameters != null)
            try
            {
                result.AppendFormat(evt.FormatProvider ?? CultureInfo.InvariantCulture, evt.Message, evt.Parameters);
            }
            catch (Exception ex)
            {
                // The failure is kept rather than rethrown, so a bad format string or an argument
                // that throws does not stop the event from being written.
                formattingException = ex;
            }
        else
            result.Append(evt.Message);

        result.AppendLine();

        if (evt.Exception != null)
            result.AppendLine(ExceptionFormatter.Format(evt.Exception));

        if (formattingException != null)
        {
            var errorMessage = new StringBuilder();
            errorMessage.AppendLine("An exception occurred while formatting the previous message:");
            errorMessage.AppendFormat(CultureInfo.InvariantCulture, "Message: {0}", evt.Message);
            errorMessage.AppendLine();
            var parameterIndex = 0;
            foreach (var parameter in evt.Parameters ?? Array.Empty<object>())
            {
                // Each argument is described separately with its own catch, because the argument's
                // ToString may be what failed.
                try
                {
                    errorMessage.AppendFormat(CultureInfo.InvariantCulture, "Parameter #{0}: Value: {1} Type: {2}",
                        parameterIndex, parameter, parameter?.GetType());
                }
                catch (Exception ex)
                {
                    errorMessage.AppendFormat(CultureInfo.InvariantCulture,
                        "Parameter #{0}: Type: {1} Exception: {2}", parameterIndex, parameter?.GetType(), ex);
                }

                errorMessage.AppendLine();
                parameterIndex++;
            }

            errorMessage.AppendLine(ExceptionFormatter.Format(formattingException));
            // The report is a new event without Parameters, so the recursive call appends it
            // verbatim and does not reach the composite-format path again.
            result.AppendLine(FormatMessage(new LogEvent
            {
                SourceName = evt.SourceName,
                Severity = ELogSeverity.Error,
                Message = errorMessage.ToString()
            }));
        }

        return result.ToString();
    }
}
