using System.Net;
using System.Text.Json.Serialization;

namespace SSLVPNCommon.Models.Session;

/// <summary>
/// A gateway session cookie as the service stores it.
/// </summary>
public class SessionCookie : ISessionCookie
{
    public Cookie Cookie { get; set; }

    public string Address { get; init; }

    public string Login { get; init; }

    public int? EntryId { get; set; }

    [JsonIgnore]
    public DateTime Expires => Cookie.Expires;

    public bool IsAboutToExpire(int minutes)
    {
        return Cookie.Expires <= DateTime.Now.AddMinutes(minutes);
    }
}
