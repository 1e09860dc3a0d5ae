/*
 * Formats a byte count as a whole number of the largest 1024-based unit it reaches, always in
 * invariant culture.
 */
namespace SharedLogging;

public static class ByteSizeHelper
{
    static readonly string[] _suffixes = ["B", "KB", "MB", "GB", "TB", "PB", "EB"];

    public static string ToString(long value)
    {
        if (value < 0) return "-" + ToString(-value);
        // Zero skips the logarithm; 1536 gives index 1 and 1.5, which the "0" format rounds to "2
        // KB".
        var mag = value != 0 ? (int)Math.Log(value, 1024) : 0;
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0} {1}", value / Math.Pow(1024, mag),
            _suffixes[mag]);
    }
}
