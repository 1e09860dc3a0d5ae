/*
 * Holds an OpenVPN username and password, both read-only after construction.
 */
namespace SSLVPNService.Services.VPN;

internal sealed class OpenVpnCredentials
{
    public OpenVpnCredentials(string username, string password)
    {
        Password = password;
        Username = username;
    }

    internal string Password { get; }
    internal string Username { get; }
}
