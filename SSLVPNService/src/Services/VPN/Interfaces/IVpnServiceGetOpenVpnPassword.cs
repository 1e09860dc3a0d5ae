/*
 * Obtains OpenVPN credentials asynchronously for a given VPN configuration, with cancellation.
 */
using SSLVPNService.Models.Vpn.Configuration;

namespace SSLVPNService.Services.VPN.Interfaces
{
    internal interface IVpnServiceGetOpenVpnPassword
    {
        Task<OpenVpnCredentials> GetCredentials(IVpnConfiguration config, CancellationToken token);
    }
}
