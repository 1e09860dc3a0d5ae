using System.Diagnostics;

namespace Service.Tests;

/// <summary>
/// Two gateway stand-ins of stubs/gateway, started as the README says, each with its own stand-in
/// VPN server: one for alice/secret whose keys live 20 s, one that also wants the OTP code 654321
/// (its VPN server takes the password followed by the code).
/// </summary>
public sealed class Gateways : IDisposable
{
    public const string Otp = "654321";

    public Gateway Plain { get; }
    public Gateway WithOtp { get; }
    public string ScriptLog { get; } = Path.Combine(Path.GetTempPath(), $"gateway-scripts-{Guid.NewGuid():N}.log");
    private readonly OpenvpnServer _plainServer = new(11195, OpenvpnServer.Password);
    private readonly OpenvpnServer _otpServer = new(11196, OpenvpnServer.Password + Otp);

    public Gateways()
    {
        Plain = new Gateway(8443, _plainServer, ["--timeout", "20", "--script-log", ScriptLog]);
        WithOtp = new Gateway(8444, _otpServer, ["--otp", Otp]);
    }

    public void Dispose()
    {
        Plain.Dispose();
        WithOtp.Dispose();
        _plainServer.Dispose();
        _otpServer.Dispose();
    }

    public sealed class Gateway : IDisposable
    {
        private readonly Process _process;

        public int Port { get; }

        /// <summary>The SHA-256 of its self-signed certificate, as it prints it.</summary>
        public string CertificateHash { get; }

        public Gateway(int port, OpenvpnServer server, string[] options)
        {
            Port = port;
            var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/gateway/bin",
                new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/Gateway.dll"));
            _process = Process.Start(new ProcessStartInfo("dotnet",
                [dll, "--port", port.ToString(), "--user", OpenvpnServer.User, "--password", OpenvpnServer.Password, "--openvpn", server.Folder, .. options])
            {
                RedirectStandardOutput = true,
            })!;
            CertificateHash = _process.StandardOutput.ReadLine()!.Split(' ')[^1];
            _ = _process.StandardOutput.ReadToEndAsync();
            // Answers once it listens.
            for (var i = 0; i < 100 && !Listens(); i++)
                Thread.Sleep(100);
        }

        private bool Listens()
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient("127.0.0.1", Port);
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        public void Dispose() => _process.Kill();
    }
}
