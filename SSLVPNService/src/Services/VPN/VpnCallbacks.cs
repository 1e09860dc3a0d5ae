/*
 * Delegate signatures for VPN events: awaitable state-change handlers returning Task, and
 * synchronous connection, tunnel and key-expiration callbacks.
 */
using SSLVPNCommon.Models.Vpn;

namespace SSLVPNService.Services.VPN
{
    internal delegate Task OpenVpnStateChangeHandler(OpenvpnState openvpnState);

    internal delegate Task StateChangeHandler(ManagementInterfaceState managementInterfaceState);

    internal delegate void ConnectionHandler(string sessionUser);

    internal delegate void OpenVpnTunnelHandler(string sessionUser, string login, string address);

    internal delegate void VpnKeyExpirationHandler(DateTime keysExpirationTime);
}
