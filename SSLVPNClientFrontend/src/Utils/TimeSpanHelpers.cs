using System.Globalization;

namespace SSLVPNClientFrontend;

/// <summary>
/// Writes how long ago something happened, for the "last sync" label.
/// </summary>
internal sealed class TimeSpanHelpers(CultureInfo culture)
{
    public string ToElapsedText(DateTimeOffset since, DateTimeOffset now)
    {
        var elapsed = now - since;
        if (elapsed < TimeSpan.FromMinutes(1))
        {
            return "< 1 min";
        }
        if (elapsed < TimeSpan.FromHours(1))
        {
            return string.Format(culture, "{0} min", (int)elapsed.TotalMinutes);
        }
        return since.ToLocalTime().ToString("g", culture);
    }
}
