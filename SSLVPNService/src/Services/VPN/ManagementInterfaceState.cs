/*
 * Management interface states from Idle to Closed, with failed authentication at -1.
 */
namespace SSLVPNService.Services.VPN
{
    internal enum ManagementInterfaceState
    {
        ManagementAuthFailed = -1,
        Idle = 0,
        Starting = 1,
        Running = 2,
        WaitingCredential = 3,
        Closing = 4,
        Closed = 5
    }
}
