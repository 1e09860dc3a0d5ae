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

        /// <summary>
        /// Gets the configuration and calls onChanged when it changed; true when it changed.
        /// </summary>
        async Task<bool> GetSynchronizedClientConfiguration(IVpnConfiguration config, Action onChanged, CancellationToken token)
        {
            var updated = await GetConfiguration(config, token);
            if (updated)
                onChanged();
            return updated;
        }
    }
}
