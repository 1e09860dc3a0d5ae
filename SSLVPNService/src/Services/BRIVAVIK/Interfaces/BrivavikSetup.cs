/*
 * Carries a RequestStatus, a message and a token held as a SecureString.
 */
using System.Security;
using SSLVPNService.Models;

namespace SSLVPNService.Services.BRIVAVIK.Interfaces;

public struct BrivavikSetup
{
    public RequestStatus Status { get; set; }

    public string Message { get; set; }

    public SecureString Token { get; set; }
}
