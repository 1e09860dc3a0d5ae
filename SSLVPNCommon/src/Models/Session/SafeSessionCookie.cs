namespace SSLVPNCommon.Models.Session;

/// <summary>
/// A session cookie as the clients see it: which gateway, login and entry it is for and when it
/// expires, without the cookie's value.
/// </summary>
public class SafeSessionCookie : ISessionCookie
{
    public string Address { get; init; }

    public string Login { get; init; }

    public int? EntryId { get; set; }

    public DateTime Expires { get; init; }
}
