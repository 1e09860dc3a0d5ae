/*
 * Describes, through XmlSerializer attributes, an XML document rooted at nws. Its version
 * attribute, its config element (user and type attributes) and its ret element (integer code and
 * msg attributes) bind to three classes. A separate extension method turns a nullable
 * FirewallErrorCode into an Error value, and nothing here links it to Ret.Code, which stays a
 * plain int.
 */
using System.Xml.Serialization;
using SSLVPNCommon.Extensions.Exceptions;

namespace SSLVPNService.BRIVAVIK;

[XmlRoot("nws")]
public class ConfigXmlResponse
{
    [XmlAttribute("version")]
    public string Version { get; set; } = default!;

    [XmlElement("config")]
    public ConfigDetails ConfigDetails { get; set; } = default!;

    [XmlElement("ret")]
    public Ret Ret { get; set; } = default!;
}

public class ConfigDetails
{
    [XmlAttribute("user")]
    public string User { get; set; } = default!;

    [XmlAttribute("type")]
    public string Type { get; set; } = default!;
}

public class Ret
{
    /// <summary>
    /// A code attribute that does not parse as an int makes XmlSerializer throw while deserializing
    /// the whole document.
    /// </summary>
    [XmlAttribute("code")]
    public int Code { get; set; }

    [XmlAttribute("msg")]
    public string Msg { get; set; } = default!;
}

public static class FirewallErrorCodeExtensions
{
    /// <summary>
    /// A null code and any unlisted code both fall to BrivavikInternalError, the same as Internal.
    /// </summary>
    public static Error MapFirewallErrorCodeToRequestStatus(this FirewallErrorCode? code)
    {
        // Three codes give AuthenticationFailed, four codes (NoUser through InvalidChar) give
        // MissingCredentials, and only ZtnaFail gives the host-check error.
        return code switch
        {
            FirewallErrorCode.BadLoginOrPassword => Error.BrivavikAuthenticationFailed,
            FirewallErrorCode.AuthFail => Error.BrivavikAuthenticationFailed,
            FirewallErrorCode.NotAllowed => Error.BrivavikAuthenticationFailed,
            FirewallErrorCode.NoUser => Error.BrivavikMissingCredentials,
            FirewallErrorCode.NoPass => Error.BrivavikMissingCredentials,
            FirewallErrorCode.FileNotFound => Error.BrivavikMissingCredentials,
            FirewallErrorCode.InvalidChar => Error.BrivavikMissingCredentials,
            FirewallErrorCode.ZtnaFail => Error.BrivavikHostcheckVerificationFailed,
            FirewallErrorCode.Internal => Error.BrivavikInternalError,
            _ => Error.BrivavikInternalError,
        };
    }
}
