/*
 * Extends an SSO address book entry with a session cookie that may be null.
 */
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.Session;

namespace SSLVPNFrontend.Models.AddressBook;

public class BrivavikSsoEntryWithSessionCookie : BrivavikSsoEntry
{
    public SafeSessionCookie? SessionCookie { get; set; }
}
