/*
 * Builds the OpenVPN command line and parses status messages from OpenVPN's management interface.
 * BuildOpenvpnArguments joins fixed options with optional scripts, logging and verbosity settings
 * into one space-separated string. EscapeForOpenVpn escapes backslashes, quotes and control
 * characters in a string. ParseOpenvpnState turns a comma-separated state line into an
 * OpenvpnStatusInfo, and logs and returns null when the line can't be parsed. FindAvailablePort
 * asks the OS for a free loopback port.
 */
using SharedLogging.Abstractions;
using SSLVPNService.Configuration;
using SSLVPNService.Models.Vpn;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SharedFilesLocation;
using SharedLogging;
using Serilog.Events;
using static SharedLogging.Abstractions.Extensions.ILogExt;

namespace SSLVPNService.Services.VPN;

internal static class ManagementInterfaceHelper
{
    /// <summary>
    /// Each option is followed by one space, so the result ends with a trailing space. The password
    /// file path goes to --management, and --management-query-passwords makes OpenVPN request
    /// credentials through that interface.
    /// </summary>
    internal static string BuildOpenvpnArguments(string host, int port, string interfacePwdPath, string configPath, LogEventLevel logLevel, IFilesPermissions filesPermissions)
    {
        var builder = new StringBuilder();

        AppendWithSpace(builder, $"--connect-timeout {(int)OpenvpnSettings.ConnectTimeout.TotalSeconds}");

        AppendWithSpace(builder, $"--config \"{configPath}\"");

        AppendWithSpace(builder, $"--management {host} {port} \"{interfacePwdPath}\"");

        AppendWithSpace(builder, "--management-query-passwords");

        var addedScript = false;

        if (!string.IsNullOrEmpty(OpenvpnSettings.DefaultUpScriptPath()))
        {
            // Spaces in the script path are escaped with a backslash even though the path is also
            // quoted.
            AppendWithSpace(builder, $"--up \"{OpenvpnSettings.DefaultUpScriptPath().Replace(" ", @"\ ")}\"");
            addedScript = true;
        }

        if (!string.IsNullOrEmpty(OpenvpnSettings.DefaultDownScriptPath()))
        {
            AppendWithSpace(builder, $"--down \"{OpenvpnSettings.DefaultDownScriptPath().Replace(" ", @"\ ")}\"");
            addedScript = true;
        }

        // Level 2 lets OpenVPN run user-defined scripts such as --up and --down. When neither
        // script is configured, the level stays at 1.
        AppendWithSpace(builder, addedScript ? $"--script-security {2}" : $"--script-security {1}");

        // The log file is made admin-only before OpenVPN appends to it. When no file is returned,
        // no --log-append option is added.
        var logfile = RollingFileHelper.GetLogFile(new DirectoryInfo(LoggerConfigurationHelper.GetLogDirectory()), "openvpn.log");
        if (logfile != null)
        {
            filesPermissions.SetAdminOnlyPermissionsOnFile(logfile.FullName, true, false);
            AppendWithSpace(builder, $"--log-append \"{logfile.FullName}\"");
        }

        // Serilog orders Verbose below Debug, so both levels add --verb 4. Higher levels leave
        // OpenVPN's default verbosity.
        if (logLevel <= LogEventLevel.Debug)
        {
            AppendWithSpace(builder, $"--verb {4}");
        }

        return builder.ToString();
    }

    private static void AppendWithSpace(StringBuilder sb, string text)
    {
        sb.Append(text + " ");
    }

    /// <summary>
    /// Backslash, double quote and the listed control characters each become a two-character
    /// escape, so a"b becomes a\"b. Ordinary characters are copied unchanged.
    /// </summary>
    internal static string EscapeForOpenVpn(string input)
    {
        var escaped = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            escaped.Append(c switch
            {
                '\\' => @"\\",
                '"' => "\\\"",
                '\n' => @"\n",
                '\r' => @"\r",
                '\t' => @"\t",
                '\b' => @"\b",
                '\f' => @"\f",
                { } ch when char.IsControl(ch) => ((int)ch).ToString("x4"),
                _ => (object)c
            });
        }
        return escaped.ToString();
    }

    /// <summary>
    /// Needs at least three comma-separated fields: a Unix timestamp in seconds, a state name and a
    /// description. A first field of 100 gives 100 seconds after the Unix epoch, in UTC.
    /// </summary>
    internal static OpenvpnStatusInfo? ParseOpenvpnState(string data, ILog logger)
    {
        var parts = data.Split(',');
        if (parts is not { Length: >= 3 }
            || parts[0] is not { } timestampString
            || parts[1] is not { } stateString
            || parts[2] is not { } descriptionString)
        {
            logger.LogDump(ELogSeverity.Error, "OpenVPN state message is invalid.", "Data", data);
            return null;
        }

        // A non-numeric or out-of-range timestamp drops the whole message.
        if (!int.TryParse(timestampString, out var ut))
        {
            logger.LogDump(ELogSeverity.Error, "OpenVPN state message contains an invalid timestamp.", "Data", data);
            return null;
        }

        var stateValue = stateString.ToEnum();
        if (stateValue == null)
        {
            logger.LogDump(ELogSeverity.Error, "OpenVPN state message contains an unrecognized state.", "Data", data);
            return null;
        }

        // The parsed description isn't validated. It only matters for the Reconnecting and Exiting
        // overrides below.
        var description = descriptionString.ToDescriptionEnum();

        string? localIp = null;

        // Use the description to determine a more specific state when needed: OpenVPN tells why
        // it restarts or exits (e.g. RECONNECTING,ping-restart or EXITING,auth-failure).
        if (stateValue is SSLVPNCommon.Models.Vpn.OpenvpnState.Reconnecting or SSLVPNCommon.Models.Vpn.OpenvpnState.Exiting)
        {
            if (description == OpenvpnStatusDescription.AuthenticationFailed)
            {
                stateValue = SSLVPNCommon.Models.Vpn.OpenvpnState.AuthFailed;
            }
            else if (description == OpenvpnStatusDescription.PingRestart)
            {
                stateValue = SSLVPNCommon.Models.Vpn.OpenvpnState.PingTimeout;
            }
        }
        else if (stateValue is SSLVPNCommon.Models.Vpn.OpenvpnState.AssignIp or SSLVPNCommon.Models.Vpn.OpenvpnState.Connected)
        {
            parts = data.Split(',');
            // The local address comes from the fourth field, which OpenVPN fills once the
            // tunnel's address is assigned (ASSIGN_IP, CONNECTED). It stays null when absent.
            if (parts is [_, _, _, { } localIpFromMessage, ..])
            {
                localIp = localIpFromMessage;
            }
        }

        return new OpenvpnStatusInfo
        {
            LastUpdateTimeUtc = DateTime.UnixEpoch.AddSeconds(ut),
            Status = stateValue.Value,
            LocalIp = localIp
        };
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free port. The listener is stopped before returning,
    /// so the port was only known to be free at that moment. Any failure is logged and surfaces as
    /// InvalidOperationException.
    /// </summary>
    internal static int FindAvailablePort(ILog logger)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(); // Assigns an available port.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            logger.LogDebugDump("Port is available", "Port", port);
            listener.Stop(); // Release the port.
            return port;
        }
        catch (Exception ex)
        {
            logger.Log(ELogSeverity.Error, ex, "No available port found");
        }
        throw new InvalidOperationException("No available port found.");
    }
}
