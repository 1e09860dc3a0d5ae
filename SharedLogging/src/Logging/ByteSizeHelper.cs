/*
 * Formats a byte count with a binary unit suffix: the suffix index is the floored base-1024
 * logarithm and the scaled value is rounded to a whole number, so 1536 gives "2 KB".
 */
using System;
using System.Globalization;

namespace SharedLogging.Logging;

public static class ByteSizeHelper
{
    private static readonly string[] _suffixes = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

    public static string ToString(long value)
    {
        if (value < 0)
            return $"-{ToString(-value)}";

        var i = value != 0 ? (int)Math.Log(value, 1024) : 0;
        return
            string.Format(CultureInfo.InvariantCulture, "{0:0} {1}", value / Math.Pow(1024, i), _suffixes[i]);
    }
}
