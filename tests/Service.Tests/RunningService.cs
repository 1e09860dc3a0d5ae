using System.Diagnostics;
using SharedLogging;
using SSLVPNCommon.ApiServices.HttpClientHelper;
using ClientConfiguration = SSLVPNCommon.Configuration.Configuration;

namespace Service.Tests;

/// <summary>
/// The service program, started as the README starts it (its own build output, as root), on its
/// socket; the tests reach it through the clients' own HttpClientHelper. Its system bus is the
/// logind stand-in's (stubs/logind), with the sessions c1 (root, active), c2 (nobody), c3 (root).
/// </summary>
public sealed class RunningService : IDisposable
{
    private Process _process = null!;
    private readonly string _logind = Path.Combine(Path.GetTempPath(), $"logind-{Guid.NewGuid():N}");

    public HttpClientHelper Client { get; } = new(
        UnixDomainSocketsConnectionFactory.GetUDSHttpClient(ClientConfiguration.GetSocketPath(), ClientConfiguration.GetBaseUrl()),
        new LogManager());

    public RunningService()
    {
        Process.Start("bash", [Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/logind/start.sh")), _logind, "c1=root", "c2=nobody", "c3=root"])!.WaitForExit();
        Start();
    }

    /// <summary>Starts the service and waits until it answers.</summary>
    public void Start()
    {
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var serviceDll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../SSLVPNService/bin", configuration, "net10.0/SSLVPNService.dll"));
        _process = Process.Start(new ProcessStartInfo("dotnet", [serviceDll])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["DBUS_SYSTEM_BUS_ADDRESS"] = File.ReadAllText(Path.Combine(_logind, "address")).Trim() },
        })!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                // Off the calling thread, which may be the UI thread of the headless tests.
                using var answer = Task.Run(() => Client.Get("/status")).GetAwaiter().GetResult();
                if (answer.IsSuccessStatusCode)
                    return;
            }
            catch (Exception) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
            }

            if (DateTime.UtcNow >= deadline || _process.HasExited)
                throw new InvalidOperationException("The service did not start.");
            Thread.Sleep(200);
        }
    }

    /// <summary>Makes a session of the logind stand-in the active one.</summary>
    public void ActivateSession(string session)
    {
        Process.Start("dbus-send", [$"--bus={File.ReadAllText(Path.Combine(_logind, "address")).Trim()}", "--dest=org.freedesktop.login1",
            "--type=method_call", "/org/freedesktop/login1", "org.freedesktop.login1.Manager.ActivateSession", $"string:{session}"])!.WaitForExit();
    }

    /// <summary>
    /// SIGTERM, as a service manager stops it: the service closes its tunnel and its socket.
    /// </summary>
    public void Stop()
    {
        Process.Start("kill", ["-TERM", _process.Id.ToString()])!.WaitForExit();
        if (!_process.WaitForExit(TimeSpan.FromSeconds(20)))
            _process.Kill(entireProcessTree: true);
    }

    public void Dispose()
    {
        Stop();
        Process.Start("bash", ["-c", $"kill $(cat {_logind}/pids)"])!.WaitForExit();
    }
}

[CollectionDefinition(nameof(RunningService))]
public sealed class RunningServiceCollection : ICollectionFixture<RunningService>, ICollectionFixture<OpenvpnServer>, ICollectionFixture<Gateways>;
