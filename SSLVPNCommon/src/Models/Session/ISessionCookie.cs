/*
 * A session cookie: address and login fixed at creation, an adjustable entry id, and a read-only
 * expiry.
 */
using System;

namespace SSLVPNCommon.Models.Session
{
    public interface ISessionCookie
    {
        public string Address { get; init; }

        public string Login { get; init; }

        public int? EntryId { get; set; }

        public DateTime Expires { get; }
    }
}
