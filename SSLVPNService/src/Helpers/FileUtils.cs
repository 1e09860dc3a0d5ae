using System.Text.RegularExpressions;

namespace SSLVPNService.Helpers;

public static class FileUtils
{
    /// <summary>
    /// True when the file name matches one of the patterns, where '*' stands for any characters
    /// and '?' for one (e.g. "CA.cert.pem" matches "*.pem").
    /// </summary>
    public static bool FileMatches(string fileName, List<string> patterns)
    {
        return patterns.Any(pattern => Regex.IsMatch(fileName,
            "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$"));
    }
}
