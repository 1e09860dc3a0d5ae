/*
 * Stages of the OpenVPN handler, from idle through running to stopped.
 */
namespace SSLVPNService.Services.VPN
{
    internal enum OpenVpnHandlerState
    {
        Idle,
        WaitingForCredentialsToGetConfiguration,
        GettingConfiguration,
        WaitingForCredentialsToGetOpenVpnCredentials,
        GettingCredentials,
        RunningOpenVpn,
        Stopped,
        /// <summary>
        /// Alias sharing the value of WaitingForCredentialsToGetOpenVpnCredentials, so a switch
        /// cannot have both cases.
        /// </summary>
        WaitingOpenvpnCredentials = WaitingForCredentialsToGetOpenVpnCredentials,
    }
}
