using SSLVPNCommon.Models.Vpn;
using SSLVPNService.Models.Vpn.Configuration;
using SSLVPNService.Models.Vpn.Configuration.Brivavik;
using SSLVPNService.Models.Vpn.Configuration.Openvpn;

namespace SSLVPNService.Controllers.Requests;

/// <summary>
/// The body of POST /vpn as the clients send it: the kind of connection, the credentials, the
/// address book entry or the gateway, or the .ovpn file (base64 gzip) of a direct connection.
/// </summary>
public class VpnConnectRequest
{
    public class CredentialsRequest
    {
        public string? Login { get; set; }
        public string? Password { get; set; }
        public bool UseOtpCode { get; set; }
        public string? OtpCode { get; set; }
    }

    public ConnectionType Type { get; set; }
    public CredentialsRequest? Credentials { get; set; }
    public string? AddressBookPassword { get; set; }
    /// <summary>How long the tunnel stays up without its status being asked for.</summary>
    public TimeSpan? Timeout { get; set; }
    public int? EntryId { get; set; }
    public string? Address { get; set; }
    public ushort? Port { get; set; }
    public string? CertHash { get; set; }
    public string? OvpnFile { get; set; }

    public IVpnConfiguration ToConfiguration()
    {
        var credentials = Credentials is null ? null : new VpnCredentials
        {
            User = Credentials.Login,
            Password = Credentials.Password,
            OneTimePasswordEnabled = Credentials.UseOtpCode,
            OneTimePassword = Credentials.OtpCode,
        };

        return Type switch
        {
            ConnectionType.Openvpn => new OpenvpnConfiguration
            {
                ConfigFileContent = OvpnFile, Credentials = credentials, WatchdogDuration = Timeout, Id = EntryId, AddressBookPassword = AddressBookPassword,
            },
            ConnectionType.BrivavikSso => new BrivavikSsoConfiguration
            {
                Address = Address, Port = Port ?? 443, CertHash = CertHash, Credentials = credentials, WatchdogDuration = Timeout, Id = EntryId, AddressBookPassword = AddressBookPassword,
            },
            _ => new BrivavikDirectConfiguration
            {
                Address = Address, Port = Port ?? 443, CertHash = CertHash, Credentials = credentials, WatchdogDuration = Timeout, Id = EntryId, AddressBookPassword = AddressBookPassword,
            },
        };
    }
}
