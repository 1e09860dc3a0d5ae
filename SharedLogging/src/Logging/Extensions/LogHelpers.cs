/*
 * Builds single-line dump strings from alternating keys and values for the logging extensions, and
 * supplies an unhandled-exception handler that logs through an ILog. DumpKeyAndValuesToString
 * appends the values after the message and renders each one with DumpValue. DumpValue recurses
 * into collections and gives strings, time spans and date offsets fixed, culture-independent
 * formats.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SharedLogging.Logging.Extensions;

public static class LogHelpers
{
    /// <summary>
    /// Pairs are written as "key: value" and joined by ", ". For ("Saved", "id", 5, "name", "x")
    /// the loop builds "Saved. id: 5, name: x, " and the last two characters are cut, leaving
    /// "Saved. id: 5, name: x". With no keys or values, the message is returned unchanged.
    /// </summary>
    public static string DumpKeyAndValuesToString(string logMessage, params object[] keysAndValues)
    {
        if (keysAndValues.Length == 0)
            return logMessage;

        var sb = new StringBuilder(logMessage);

        // A message that does not end in '.' or ':' gets ". " before the dump. Otherwise, and also
        // when the message is empty, a single space separates them, so an empty message produces a
        // leading space.
        if (logMessage.Length > 0 && logMessage[logMessage.Length - 1] != '.' && logMessage[logMessage.Length - 1] != ':')
            sb.Append(". ");
        else
            sb.Append(' ');

        var index = 0;
        foreach (var param in keysAndValues)
        {
            DumpValue(sb, param);
            // Even positions are keys and are followed by ": "; odd positions are values and are
            // followed by ", ".
            sb.Append(index % 2 == 0 ? ": " : ", ");
            index++;
        }

        //remove last comma space (", ")
        if (keysAndValues.Length >= 2)
            sb.Remove(sb.Length - 2, 2);

        return sb.ToString();
    }

    /// <summary>
    /// Renders one value without line breaks so the whole dump stays on one line. A null value or
    /// null collection item prints as "(null)".
    /// </summary>
    private static void DumpValue(StringBuilder builder, object? value)
    {
        // Searches for the character first and calls Replace only when it is present.
        static string RemoveChar(string str, char removeChar, string removeString)
        {
            return str.IndexOf(removeChar) >= 0 ? str.Replace(removeString, "") : str;
        }

        static string RemoveCR(string str)
        {
            return RemoveChar(str, '\r', "\r");
        }

        static string RemoveLF(string str)
        {
            return RemoveChar(str, '\n', "\n");
        }

        // CR and LF characters are removed outright rather than replaced with spaces, so "a\r\nb"
        // becomes "ab".
        static string RemoveCRLF(string str)
        {
            return RemoveCR(RemoveLF(str));
        }

        if (value == null)
        {
            builder.Append("(null)");
            return;
        }

        switch (value)
        {
            // This case must come before the IEnumerable case, because a string is also enumerable
            // and would otherwise be dumped as a bracketed list of characters.
            case string strVal:
                {
                    builder.Append(RemoveCRLF(strVal));
                    break;
                }

            // Any other sequence, such as an array, list or dictionary, is written as "[a, b]"
            // with each item rendered recursively, so nested collections produce nested brackets.
            case IEnumerable enumerable:
                {
                    builder.Append('[');
                    var first = true;

                    foreach (var item in enumerable)
                    {
                        if (!first)
                            builder.Append(", ");

                        DumpValue(builder, item);
                        first = false;
                    }

                    builder.Append(']');
                    break;
                }

            case TimeSpan timeSpan:
                {
                    switch (timeSpan)
                    {
                        // The empty property pattern matches any TimeSpan, so the when clause
                        // alone decides: zero prints "0" and TimeSpan.MaxValue prints "Infinite".
                        case { } when timeSpan == TimeSpan.Zero:
                            builder.Append('0');
                            break;
                        case { } when timeSpan == TimeSpan.MaxValue:
                            builder.Append("Infinite");
                            break;
                        default:
                            {
                                var components = new[]
                                {
                                new
                                {
                                    value = timeSpan.Days,
                                    suffix = "d"
                                },
                                new
                                {
                                    value = timeSpan.Hours,
                                    suffix = "h"
                                },
                                new
                                {
                                    value = timeSpan.Minutes,
                                    suffix = "m"
                                },
                                new
                                {
                                    value = timeSpan.Seconds,
                                    suffix = "s"
                                },
                                new
                                {
                                    value = timeSpan.Milliseconds,
                                    suffix = "ms"
                                }
                            };

                                // Skip the leading components that are zero and format the remaining components
                                var formattedComponents =
                                components.SkipWhile(x => x.value == 0).Select(x => x.value.ToString(CultureInfo.InvariantCulture) + x.suffix);

                                // Only leading zero components are skipped and inner zeros stay,
                                // so one hour and five seconds prints "1h 0m 5s 0ms". A span under
                                // one millisecond leaves no components, and DefaultIfEmpty then
                                // substitutes "< 1ms".
                                builder.Append(string.Join(" ", formattedComponents.DefaultIfEmpty("< 1ms")));
                                break;
                            }
                    }
                    break;
                }

            // Uses the round-trip "O" format, which keeps full precision and the offset.
            case DateTimeOffset dateTimeOffset:
                {
                    builder.AppendFormat(CultureInfo.InvariantCulture, "{0:O}", dateTimeOffset);
                    break;
                }

            // All other values are formatted with the invariant culture, so numbers use '.' as the
            // decimal separator regardless of machine settings.
            default:
                {
                    builder.AppendFormat(CultureInfo.InvariantCulture, "{0}", value);
                    break;
                }
        }
    }

    /// <summary>
    /// The returned delegate matches AppDomain.UnhandledException and logs the exception at Error
    /// severity with a fixed message.
    /// </summary>
    public static UnhandledExceptionEventHandler OnUnhandledException(ILog logger)
    {
        return (sender, e) =>
        {
            try
            {
                // Every failure is swallowed, including an ExceptionObject that is not an
                // Exception and so fails the cast, so the handler itself does not throw while an
                // unhandled exception is already being reported.
                logger.Log(ELogSeverity.Error, (Exception)e.ExceptionObject, "Unhandled exception");
            }
            catch
            {
                // swallow
            }
        };
    }
}
