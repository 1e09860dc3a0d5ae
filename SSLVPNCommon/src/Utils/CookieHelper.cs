using System.Collections.Generic;
using System.Linq;
using SSLVPNCommon.Models.Session;

namespace SSLVPNCommon.Utils;

public static class CookieHelper
{
    /// <summary>
    /// Retrieves first cookie matching the given firewall address and entry id.
    /// </summary>
    public static ISessionCookie? GetCookie(IEnumerable<ISessionCookie> cookies, string firewallAddress, int? entryId)
    {
        // Both the address and the entry id must match exactly. A null entryId matches only
        // cookies with a null EntryId. Returns null when nothing matches.
        return cookies.FirstOrDefault(c => c.Address == firewallAddress && c.EntryId == entryId);
    }
}
