using System.Diagnostics;

namespace Service.Tests;

/// <summary>
/// The stand-in VPN server of stubs/openvpn-server, started as the README says, for the user
/// alice (with the password secret unless told otherwise).
/// </summary>
public sealed class OpenvpnServer : IDisposable
{
    public const string User = "alice";
    public const string Password = "secret";

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), $"openvpn-server-{Guid.NewGuid():N}");

    public string ClientProfile => Path.Combine(Folder, "client.ovpn");

    public OpenvpnServer() : this(11194, Password)
    {
    }

    internal OpenvpnServer(int port, string password)
    {
        var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/openvpn-server/start.sh"));
        using var start = Process.Start("bash", [script, Folder, port.ToString(), User, password])!;
        start.WaitForExit();
        if (start.ExitCode != 0)
            throw new InvalidOperationException("The stand-in VPN server did not start.");
    }

    public void Dispose()
    {
        Process.Start("kill", [File.ReadAllText(Path.Combine(Folder, "server.pid")).Trim()])!.WaitForExit();
    }
}
