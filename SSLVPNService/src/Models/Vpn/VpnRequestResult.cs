/*
 * Internal value type pairing a RequestStatus with a message string.
 */
namespace SSLVPNService.Models.Vpn;

internal struct VpnRequestResult
{
    public RequestStatus Status { get; set; }
    public string Message { get; set; }
}
