namespace SharedLogging.Formatters;

using SharedLogging;

using System.Globalization;

/// <summary>
/// format a message as simple text.
/// </summary>
internal class LogEventTextFormatter : SharedLogging.ILogEventFormatter
{
    /// <summary>
    /// Should the severity of the event be shown.
    /// </summary>
    public bool ShowSeverity { get; set; } = true;

    /// <summary>
    /// Should the date and time of the event be shown.
    /// </summary>
    public bool ShowDateTime { get; set; } = true;

    /// <summary>
    /// Format for showing the date and time.
    /// Default is: yyyy-MM-dd HH:mm:ss.fff
    /// </summary>
    public string DateTimeFormat { get; set; } = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>
    /// Show the name of the application.
    /// </summary>
    public bool ShowLoggerName { get; set; } = true;

    /// <summary>
    /// Generate a message with the needed format.
    /// </summary>
    /// <returns>A formatted log message as a simple string.</returns>
    public string FormatMessage(LogEvent evt)
    {
        // Builds one line: optional time, severity and source tags, then the message, then any
        // exception text. If the message cannot be formatted, a second Error entry is appended
        // after it.
        var builder = new System.Text.StringBuilder();

        // Add date and time
        if (ShowDateTime)
        {
            builder.Append('[');
            // The time is read when the line is formatted, in local time, with invariant culture
            // so separators do not vary by locale.
            builder.Append(DateTime.Now.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
            builder.Append("] ");
        }

        // Add severity
        if (ShowSeverity)
        {
            switch (evt.Severity)
            {
                case SharedLogging.Abstractions.ELogSeverity.Debug:
                    builder.Append("[DEBUG] ");
                    break;
                case SharedLogging.Abstractions.ELogSeverity.Info:
                    // INFO and WARN get two trailing spaces so every known tag takes eight
                    // characters and messages line up, e.g. "[INFO]  " and "[DEBUG] ".
                    builder.Append("[INFO]  ");
                    break;
                case SharedLogging.Abstractions.ELogSeverity.Warn:
                    builder.Append("[WARN]  ");
                    break;
                case SharedLogging.Abstractions.ELogSeverity.Error:
                    builder.Append("[ERROR] ");
                    break;
                default:
                    // Any other severity is shown as its upper-cased enum name.
                    builder.Append('[');
                    builder.Append(evt.Severity.ToString().ToUpperInvariant());
                    builder.Append("] ");
                    break;
            }
        }

        // Add logger name
        if (ShowLoggerName && ! string.IsNullOrEmpty(evt.SourceName))
        {
            builder.Append('[');
            builder.Append(evt.SourceName);
            builder.Append("] ");
        }

        // Format output
        Exception? formattingExcp = null;
        if (evt.Parameters != null)
        {
            try
            {
                // A bad format string or an argument whose formatting throws is caught here, so
                // logging never throws to the caller.
                builder.AppendFormat(evt.FormatProvider ?? CultureInfo.InvariantCulture, evt.Message, evt.Parameters);
            }
            catch (Exception excp) // avoid the possibility of an exception that will crash us
            {
                formattingExcp = excp;
            }
        }
        else
        {
            // With no parameters the message is written as-is and braces are not parsed.
            builder.Append(evt.Message);
        }
        builder.AppendLine();

        // Exception message
        if (evt.Exception != null)
            builder.AppendLine(ExceptionFormatter.Format(evt.Exception));

        // Exception while formatting the message
        if (formattingExcp != null)
        {
            var formatBuilder = new System.Text.StringBuilder();
            _ = formatBuilder.AppendLine($"An exception occurred while formatting the previous message:");
            _ = formatBuilder.AppendFormat(CultureInfo.InvariantCulture, "Message: {0}", evt.Message).AppendLine();
            var argIndex = 0;
            // Parameters is never null here, since formattingExcp is only set inside the non-null
            // branch.
            foreach (var arg in evt.Parameters ?? System.Array.Empty<object?>())
            {
                // Each argument is guarded on its own, so one failing argument does not hide the
                // rest.
                try
                {
                    _ = formatBuilder.AppendFormat(CultureInfo.InvariantCulture, "Parameter #{0}: Value: {1} Type: {2}", argIndex, arg, arg?.GetType());
                }
                catch (Exception excp)
                {
                    _ = formatBuilder.AppendFormat(CultureInfo.InvariantCulture, "Parameter #{0}: Type: {1} Exception: {2}", argIndex, arg?.GetType(), excp);
                }
                _ = formatBuilder.AppendLine();
                argIndex++;
            }
            _ = formatBuilder.AppendLine(ExceptionFormatter.Format(formattingExcp));

            // The nested event has no parameters, so it takes the literal path and the recursion
            // stops after one level.
            builder.AppendLine(FormatMessage(new LogEvent
                                       {
                                           SourceName = evt.SourceName,
                                           Severity = SharedLogging.Abstractions.ELogSeverity.Error,
                                           Message = formatBuilder.ToString()
                                       }));
        }

        return builder.ToString();
    }
}
