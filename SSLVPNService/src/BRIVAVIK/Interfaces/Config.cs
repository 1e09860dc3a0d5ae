/*
 * Carries a RequestStatus value together with a free-text message string.
 */
using SSLVPNService.Models;

namespace SSLVPNService.BRIVAVIK.Interfaces;

public struct Config
{
    public RequestStatus Status { get; set; }

    public string Message { get; set; }
}
