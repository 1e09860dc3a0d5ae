using System.Text.Json.Serialization;

namespace SSLVPNCommon.Models.Vpn
{
    /// <summary>
    /// <see href="https://openvpn.net/community-docs/management-interface.html"/>
    /// see also <see href="https://github.com/OpenVPN/openvpn/blob/master/src/openvpn/event.h"/>
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<OpenvpnState>))]
    public enum OpenvpnState
    {
        /// <summary>
        /// Initial state.
        /// </summary>
        Connecting,

        /// <summary>
        /// An OpenVPN client is waiting for a response from the server.
        /// </summary>
        Wait,

        /// <summary>
        /// An OpenVPN client is authenticating itself to the server.
        /// </summary>
        Auth,

        /// <summary>
        /// An OpenVPN client is downloading configuration options from the server.
        /// </summary>
        GetConfig,

        /// <summary>
        /// An OpenVPN client has defined the IP address, netmask, and gateway that will be used for the VPN tunnel.
        /// </summary>
        AssignIp,

        /// <summary>
        /// An OpenVPN client is adding routes to the system routing table.
        /// </summary>
        AddRoutes,

        /// <summary>
        /// An OpenVPN client has added routes to the system route table, and is ready to pass outbound data to the VPN tunnel.
        /// </summary>
        Connected,

        /// <summary>
        /// An OpenVPN client has detected that the connection is down and is trying to reconnect.
        /// </summary>
        Reconnecting,

        /// <summary>
        /// An OpenVPN client is shutting down.
        /// </summary>
        Exiting,

        /// <summary>
        /// Used when no state is available. For example when OpenVPN was started but never connected, or after a timeout.
        /// </summary>
        None,

        /// <summary>
        /// An OpenVPN client has entered the TCP_CONNECT state and has begun the socket connection process.
        /// </summary>
        TcpConnect,

        /// <summary>
        /// An OpenVPN client has entered the RESOLVE state and is resolving the socket name of the remote server.
        /// </summary>
        Resolve,

        /// <summary>
        /// The authentication failed or was rejected by the server.
        /// </summary>
        AuthFailed,

        /// <summary>
        /// Added on top of the management-interface states and written as names in JSON, so
        /// renaming a member breaks parsing.
        /// </summary>
        FatalError,

        SocketError,

        /// <summary>
        /// Goes with the error for running out of network tap adapters.
        /// </summary>
        NoAvailableTapAdapterError,

        Stopped,

        ReconnectingPingRestart,

        /// <summary>
        /// No state could be read from OpenVPN.
        /// </summary>
        Unknown,

        /// <summary>
        /// The tunnel is being closed because another connection replaces it.
        /// </summary>
        ExitingUserChanged,

        /// <summary>
        /// The TCP connection to the server failed.
        /// </summary>
        TcpConnectError,

        /// <summary>
        /// OpenVPN restarts the connection and tells why (the description of the state).
        /// </summary>
        PreConnect,

        /// <summary>
        /// The OpenVPN process has ended.
        /// </summary>
        Exited,

        // Other names of the same states, used by the service.
        NotConnected = None,
        Undefined = Unknown,
        Error = FatalError,
        Authentication = Auth,
        GetConfiguration = GetConfig,
        InitDns = Resolve,
        ExitingFatalError = FatalError,
        ExitingSocketError = SocketError,
        SocketsReadError = SocketError,
        NoTapAdapter = NoAvailableTapAdapterError,
        NoTapAdaptor = NoAvailableTapAdapterError,
        NoTapAvailable = NoAvailableTapAdapterError,
        ExitingAuthenticationFailure = AuthFailed,
        PingTimeout = ReconnectingPingRestart,
    }
}
