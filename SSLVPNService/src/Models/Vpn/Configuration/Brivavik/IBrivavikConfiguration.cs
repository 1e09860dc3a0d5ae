namespace SSLVPNService.Models.Vpn.Configuration.Brivavik;

/// <summary>
/// A tunnel through a gateway.
/// </summary>
public interface IBrivavikConfiguration : IVpnConfiguration
{
    string Address { get; set; }
    ushort Port { get; set; }
    string CertHash { get; set; }
}
