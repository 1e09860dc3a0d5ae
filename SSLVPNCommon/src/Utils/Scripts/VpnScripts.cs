using System.Diagnostics;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNCommon.ApiServices.Vpn;

namespace SSLVPNCommon.Utils.Scripts;

/// <summary>
/// When a connection script runs: after the tunnel is up, or after it is down.
/// </summary>
public enum ScriptType
{
    ConnectionUpScript,
    ConnectionDownScript,
}

/// <summary>
/// Runs, as the desktop user, the scripts the service queues when the tunnel goes up or down.
/// A script gets the VPN login and the tunnel's local address in its environment.
/// </summary>
public static class VpnScripts
{
    public const string NsUsername = "NS_USERNAME";
    public const string NsAddress = "NS_ADDRESS";

    /// <summary>
    /// Takes the queued scripts from the service one by one (GET /vpn/script) and runs each.
    /// </summary>
    public static async Task RetrieveAndExecuteScript(IVpnApiService vpnApiService, ILog logger)
    {
        while (await vpnApiService.GetVpnScriptAsync(CancellationToken.None) is { } script)
        {
            var scriptPath = Path.Combine(Path.GetTempPath(), $"sslvpn-{script.Type}-{Guid.NewGuid():N}{(OperatingSystem.IsWindows() ? ".bat" : ".sh")}");
            await File.WriteAllBytesAsync(scriptPath, Convert.FromBase64String(script.ScriptBase64));
            try
            {
                await ExecuteAsync(logger, scriptPath, new Dictionary<string, string>
                {
                    { NsUsername, script.Username },
                    { NsAddress, script.LocalIp },
                });
            }
            finally
            {
                File.Delete(scriptPath);
            }
        }
    }

    public static async Task ExecuteAsync(ILog logger, string scriptPath, Dictionary<string, string> environment)
    {
        var startInfo = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", ["/c", scriptPath])
            : new ProcessStartInfo("/bin/sh", [scriptPath]);
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        foreach (var (name, value) in environment)
            startInfo.Environment[name] = value;

        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        logger.LogDump(process.ExitCode == 0 ? ELogSeverity.Info : ELogSeverity.Warn, "Script executed.",
            "Path", scriptPath, "ExitCode", process.ExitCode, "Output", await output, "Errors", await errors);
    }
}
