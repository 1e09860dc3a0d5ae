/*
 * Kinds of fatal OpenVPN error; None is the default zero value.
 */
namespace SSLVPNService.Models.Vpn;

internal enum OpenvpnFatalErrorDescription
{
	None,
	NoAvailableTapAdapter
}
