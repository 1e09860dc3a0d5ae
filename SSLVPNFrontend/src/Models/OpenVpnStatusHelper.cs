/*
 * Maps an OpenVPN state to a localized status string taken from the supplied translations. Several
 * states share one message; for example, Reconnecting and ReconnectingPingRestart both give the
 * reconnecting text.
 */
using SSLVPNCommon.Models.Vpn;
using SSLVPNFrontend.Lang;

namespace SSLVPNFrontend.Models;

internal static class OpenVpnStatusHelper
{
    public static string ConvertToString(OpenvpnState status, ITranslations translations)
    {
        // Unknown gets the same text as None, and fatal, TCP connect and socket errors all report
        // the start failure message. There is no discard arm, so a value cast from an integer that
        // matches no listed member throws SwitchExpressionException at runtime.
        return status switch
        {
            OpenvpnState.Resolve => translations.ConnectingStatusResolve,
            OpenvpnState.Connecting or OpenvpnState.PreConnect => translations.ConnectingStatusConnecting,
            OpenvpnState.Wait => translations.ConnectingStatusWait,
            OpenvpnState.Auth => translations.ConnectingStatusAuth,
            OpenvpnState.GetConfig => translations.ConnectingStatusGetConfig,
            OpenvpnState.AssignIp => translations.ConnectingStatusAssignIp,
            OpenvpnState.AddRoutes => translations.ConnectingStatusAddRoutes,
            OpenvpnState.Connected => translations.ConnectingStatusConnected,
            OpenvpnState.Reconnecting or OpenvpnState.ReconnectingPingRestart => translations.ConnectingStatusReconnecting,
            OpenvpnState.Exiting or OpenvpnState.ExitingUserChanged or OpenvpnState.Exited or OpenvpnState.Stopped => translations.ConnectingStatusExiting,
            OpenvpnState.None => translations.ConnectingStatusNone,
            OpenvpnState.TcpConnect => translations.ConnectingStatusTcpConnect,
            OpenvpnState.AuthFailed => translations.ConnectingStatusAuthFailed,
            OpenvpnState.FatalError or OpenvpnState.TcpConnectError or OpenvpnState.SocketError => translations.OpenVpnStartFailed,
            OpenvpnState.NoAvailableTapAdapterError => translations.OpenVpnNoMoreAvailableNetworkTapAdapter,
            OpenvpnState.Unknown => translations.ConnectingStatusNone
        };
    }
}
