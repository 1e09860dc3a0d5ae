/*
 * Message that carries a replacement session cookie for manual mode; the private copy constructor,
 * used by record cloning, copies the base message state and the cookie.
 */
using ModuleApi.Messaging;
using SSLVPNCommon.Models.Session;
using System.Diagnostics.CodeAnalysis;

namespace SSLVPNFrontend.Messages;

public sealed record UpdateManualModeSessionCookieMessage : Message
{
    [SetsRequiredMembers]
    private UpdateManualModeSessionCookieMessage(UpdateManualModeSessionCookieMessage original) : base(original)
    {
        SessionCookie = original.SessionCookie;
    }

    public required SafeSessionCookie SessionCookie { get; init; }
}
