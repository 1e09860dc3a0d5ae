/*
 * Builds log text from values: DumpKeyAndValuesToString joins a prefix with keys and values, and
 * DumpValue renders each one. DumpValue calls itself for items in collections and has compact
 * forms for null, strings, TimeSpan and DateTimeOffset. The class also provides a handler that
 * logs unhandled exceptions.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SharedLogging.Abstractions.Extensions;

public static class LogHelpers
{
    public static string DumpKeyAndValuesToString(string logMessage, params object[] keysAndValues)
    {
        // With no keys or values, the prefix is returned unchanged.
        if (keysAndValues.Length == 0)
            return logMessage;

        var sb = new StringBuilder(logMessage);
        // The prefix is followed by ". " unless it ends in '.' or ':'; an empty prefix gets a
        // single space. For example, "Saved" becomes "Saved. " and "Keys:" becomes "Keys: ".
        if (logMessage.Length > 0 && logMessage[logMessage.Length - 1] != '.' && logMessage[logMessage.Length - 1] != ':')
        {
            sb.Append(". ");
        }
        else
        {
            sb.Append(' ');
        }

        var i = 0;
        foreach (var keyOrValue in keysAndValues)
        {
            DumpValue(sb, keyOrValue);
            // Items at even positions are keys and get ": ", items at odd positions are values and
            // get ", ". For example, ("Saved", "id", 5, "ok", true) gives "Saved. id: 5, ok:
            // true".
            sb.Append(i % 2 == 0 ? ": " : ", ");
            i++;
        }

        // Removes the separator after the last item only when there are at least two items.
        if (keysAndValues.Length >= 2)
        {
            sb.Remove(sb.Length - 2, 2);
        }

        return sb.ToString();
    }

    private static void DumpValue(StringBuilder builder, object value)
    {
        if (value is null)
        {
            builder.Append("(null)");
        }
        else if (value is string str)
        {
            // Carriage returns and line feeds are removed so the value stays on one line.
            builder.Append(RemoveCRLF(str));
        }
        else if (value is IEnumerable enumerable)
        {
            // Strings are matched above, so only other enumerables get here; each item is rendered
            // recursively inside brackets.
            builder.Append('[');
            var second = false;
            foreach(var item in enumerable)
            {
                if (second)
                    builder.Append(", ");
                DumpValue(builder, item);
                second = true;
            }
            builder.Append(']');
        }
        else if (value is TimeSpan ts)
        {
            if (ts == TimeSpan.Zero)
            {
                builder.Append('0');
            }
            else if (ts == TimeSpan.MaxValue)
            {
                builder.Append("Infinite");
            }
            else
            {
                // Leading zero units are skipped but later zeros stay, so 1 hour 5 seconds gives
                // "1h 0m 5s 0ms". A nonzero span below one millisecond gives "< 1ms".
                var prints = new[]
                {
                    new { value = ts.Days, suffix = "d" },
                    new { value = ts.Hours, suffix = "h" },
                    new { value = ts.Minutes, suffix = "m" },
                    new { value = ts.Seconds, suffix = "s" },
                    new { value = ts.Milliseconds, suffix = "ms" }
                }
                .SkipWhile(x => x.value == 0)
                .Select(x => x.value.ToString(CultureInfo.InvariantCulture) + x.suffix)
                .DefaultIfEmpty("< 1ms");

                builder.Append(string.Join(" ", prints));
            }
        }
        else if (value is DateTimeOffset dto)
        {
            // The "O" round-trip format keeps the offset and full precision.
            builder.AppendFormat(CultureInfo.InvariantCulture, "{0:O}", dto);
        }
        else
        {
            // Invariant culture keeps number formatting the same on every machine.
            builder.AppendFormat(CultureInfo.InvariantCulture, "{0}", value);
        }
    }

    static string RemoveChar(string str, char removeChar, string removeString)
    {
        // Replace runs only when the character is found.
        return str.IndexOf(removeChar) >= 0 ? str.Replace(removeString, "") : str;
    }

    static string RemoveCR(string str) => RemoveChar(str, '\r', "\r");

    static string RemoveLF(string str) => RemoveChar(str, '\n', "\n");

    static string RemoveCRLF(string str) => RemoveCR(RemoveLF(str));

    /// <summary>
    /// The returned delegate fits AppDomain.UnhandledException. The try/catch ignores any failure,
    /// including a failed cast when ExceptionObject is not an Exception.
    /// </summary>
    public static UnhandledExceptionEventHandler OnUnhandledException(ILog logger) => (sender, e) =>
    {
        try
        {
            logger.Log(ELogSeverity.Error, (Exception)e.ExceptionObject, "Unhandled exception");
        }
        catch
        {
        }
    };
}
