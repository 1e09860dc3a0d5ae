using SharedFilesLocation;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNCommon.Utils;

namespace SSLVPNService.Configuration;

/// <summary>
/// The openvpn program and its working folder, where the profile of the tunnel being opened is
/// copied with the files beside it (certificates, config.ini, the gateway's scripts) and where the
/// management password file is written.
/// </summary>
public class OpenvpnSettings
{
    private const string ConfigFileName = "openvpn_client.ovpn";

    private readonly ILog _logger;

    public OpenvpnSettings(INamedLoggerProvider loggerProvider)
    {
        _logger = loggerProvider.GetLogger(nameof(OpenvpnSettings));
    }

    public static TimeSpan ConnectTimeout { get; } = TimeSpan.FromSeconds(30);

    public static TimeSpan OpenvpnShutdownTimeout { get; } = TimeSpan.FromSeconds(5);

    public static string OvpnExecutablePath()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OpenVPN", "bin", "openvpn.exe");
        return OperatingSystem.IsMacOS() ? "/usr/local/sbin/openvpn" : "/usr/sbin/openvpn";
    }

    public static string WorkingDirPath()
    {
        var path = Path.Combine(FilesLocation.GetCommonStorageDirPath(), "openvpn");
        FilesPermissions.GlobalInstance.CreateDirectoryWithAdminOnlyPermissions(path);
        return path;
    }

    public static string GetConfigFilePath() => Path.Combine(WorkingDirPath(), ConfigFileName);

    /// <summary>No script of the service's own is run by openvpn.</summary>
    public static string? DefaultUpScriptPath() => null;

    public static string? DefaultDownScriptPath() => null;

    /// <summary>The gateway's connect script for this system, for the desktop user to run.</summary>
    public static string? BrivavikUpScriptBase64() => ScriptBase64("sslvpn_connect");

    public static string? BrivavikDownScriptBase64() => ScriptBase64("sslvpn_disconnect");

    private static string? ScriptBase64(string name)
    {
        var fileName = OperatingSystem.IsWindows() ? name + ".bat" : (OperatingSystem.IsMacOS() ? "macos_" : "linux_") + name + ".sh";
        var path = Path.Combine(WorkingDirPath(), fileName);
        return File.Exists(path) ? Convert.ToBase64String(File.ReadAllBytes(path)) : null;
    }

    /// <summary>Empties the working folder.</summary>
    public static void CleanConfiguration()
    {
        foreach (var file in Directory.GetFiles(WorkingDirPath()))
            File.Delete(file);
    }

    /// <summary>Writes a profile sent as base64 gzip as the working profile.</summary>
    public async Task<bool> UpdateWithOvpnFileContent(string content)
    {
        try
        {
            await using var file = File.Create(GetConfigFilePath());
            await CompressedContent.Decompress(content, file);
            FilesPermissions.GlobalInstance.SetAdminOnlyPermissionsOnFile(GetConfigFilePath());
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDump(ELogSeverity.Error, ex, "Could not write the OpenVPN profile.");
            return false;
        }
    }

    /// <summary>Copies a profile and the files of its folder into the working folder.</summary>
    public bool UpdateWithOvpnFile(string path)
    {
        try
        {
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(path)!))
            {
                var target = Path.GetFullPath(file) == Path.GetFullPath(path) ? GetConfigFilePath() : Path.Combine(WorkingDirPath(), Path.GetFileName(file));
                File.Copy(file, target, overwrite: true);
                FilesPermissions.GlobalInstance.SetAdminOnlyPermissionsOnFile(target);
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDump(ELogSeverity.Error, ex, "Could not copy the OpenVPN profile.", "Path", path);
            return false;
        }
    }
}
