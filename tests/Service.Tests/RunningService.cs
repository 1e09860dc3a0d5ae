using System.Diagnostics;
using SharedLogging;
using SSLVPNCommon.ApiServices.HttpClientHelper;
using ClientConfiguration = SSLVPNCommon.Configuration.Configuration;

namespace Service.Tests;

/// <summary>
/// The service program, started as the README starts it (its own build output, as root), on its
/// socket; the tests reach it through the clients' own HttpClientHelper.
/// </summary>
public sealed class RunningService : IDisposable
{
    private readonly Process _process;

    public HttpClientHelper Client { get; } = new(
        UnixDomainSocketsConnectionFactory.GetUDSHttpClient(ClientConfiguration.GetSocketPath(), ClientConfiguration.GetBaseUrl()),
        new LogManager());

    public RunningService()
    {
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var serviceDll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../011_SSLVPNService/bin", configuration, "net10.0/SSLVPNService.dll"));
        _process = Process.Start(new ProcessStartInfo("dotnet", [serviceDll])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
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
                using var answer = Client.Get("/status").GetAwaiter().GetResult();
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

    public void Dispose()
    {
        // SIGTERM, as a service manager stops it: the service closes its tunnel and its socket.
        Process.Start("kill", ["-TERM", _process.Id.ToString()])!.WaitForExit();
        if (!_process.WaitForExit(TimeSpan.FromSeconds(20)))
            _process.Kill(entireProcessTree: true);
    }
}

[CollectionDefinition(nameof(RunningService))]
public sealed class RunningServiceCollection : ICollectionFixture<RunningService>, ICollectionFixture<OpenvpnServer>, ICollectionFixture<Gateways>;
