using SSLVPNService.Models.Vpn.Configuration;

namespace SSLVPNService.Services.VPN.Interfaces
{
    internal interface IVpnServiceGetConfig
    {
        Task InitialCheck(IVpnConfiguration config, CancellationToken token);

        /// <summary>
        /// The returned bool tells whether configuration was obtained for config.
        /// </summary>
        Task<bool> GetConfiguration(IVpnConfiguration config, CancellationToken token);
    }
}
