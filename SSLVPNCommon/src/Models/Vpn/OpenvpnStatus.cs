using System.Text.Json.Serialization;

namespace SSLVPNCommon.Models.Vpn;

/// <summary>
/// Serialised by member name, so renaming a member changes the text produced; reordering only
/// shifts the unused numeric values.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OpenvpnStatus>))]
public enum OpenvpnStatus
{
    Connecting, // vpn client is starting
    Wait, // initial request sent to server
    Auth, // authenticating
    GetConfig, // getting config
    AssignIp, // assigning ip
    AddRoutes, // adding routes
    Connected, // connection established
    Reconnecting, // disconnected.. intent to reconnect
    Exiting, // exit signal received
    None, // no state

	/// <summary>
	/// These members continue numbering after None; inserting above them shifts their numbers.
	/// </summary>
	TcpConnect, // tcp connect
	Resolve, // address resolve
	AuthFailed, // authentication failed
	FatalError, // fatal client error
	SocketError, // socket error
	NoAvailableTapAdapterError, // no available tap adapter error
	Stopped // client stopped
}
