/*
 * Declares the VPN status, disconnect and connect operations that the command handlers call.
 */
namespace SSLVPNCLI.Cli.Vpn;

public interface IVpnCli
{
    Task GetStatusHandler();
    Task CloseHandler();
    Task ConnectHandler(string? password, int id, bool bypassTrustedCertificate);
}
