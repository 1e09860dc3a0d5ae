using System;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;
using Serilog.Sinks.File;
using SharedFilesLocation;

namespace SharedLogging;

/// <summary>
/// Builds a Serilog configuration that writes JSON log files. The three level switches stay live,
/// so levels can be changed after the logger is built.
/// </summary>
public class LoggerConfigurationHelper
{
    private readonly LoggingLevelSwitch _levelSwitch = new(LogEventLevel.Information);
    private readonly LoggingLevelSwitch _microsoftLevelSwitch = new(LogEventLevel.Information);
    private readonly LoggingLevelSwitch _systemLevelSwitch = new(LogEventLevel.Information);
    private readonly LogEventLevel _defaultLevel = LogEventLevel.Information;

    /// <summary>
    ///     Return a LoggerConfiguration instance.
    /// </summary>
    /// <param name="adminOnly">Make the log files accessible only by the administrator.</param>
    public LoggerConfiguration GetConfiguration(bool adminOnly = false)
    {
        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(_levelSwitch)
            .MinimumLevel.Override("Microsoft", _microsoftLevelSwitch)
            .MinimumLevel.Override("System", _systemLevelSwitch);

        // The directory is created with restricted permissions only when it does not exist yet
        // (the daily files carry the date in their names); existing directories are left as they
        // are.
        var logPath = GetLogPath("log.txt");

        if (!Directory.Exists(Path.GetDirectoryName(logPath)))
        {
            if (adminOnly) // No access for the current user
                FilesPermissions.GlobalInstance.CreateDirectoryWithAdminOnlyPermissions(Path.GetDirectoryName(logPath));
            else
                FilesPermissions.GlobalInstance.CreateDirectoryWithUserOnlyPermissions(
                    User.GetCurrentUsername(),
                    Path.GetDirectoryName(logPath)
                );

        }

        // Resets the levels to Information, with Microsoft and System sources at Warning, every
        // time a configuration is built.
        SetAllLogsLevels(_defaultLevel);

        // The sink accepts Verbose and leaves filtering to the level switches. Files roll daily or
        // at 1 GiB, and 31 files are kept.
        loggerConfiguration.WriteTo.File(
            new JsonFormatter(),
            logPath,
            LogEventLevel.Verbose,
            fileSizeLimitBytes: 1073741824, // 1 GiB
            rollingInterval: RollingInterval.Day,
            rollOnFileSizeLimit: true,
            retainedFileCountLimit: 31,
            hooks: new PermissionsFileLifecycleHooks(adminOnly),
            flushToDiskInterval: TimeSpan.FromMilliseconds(1000));

        return loggerConfiguration;
    }

    private void SetLogLevel(LogEventLevel level)
    {
        _levelSwitch.MinimumLevel = level;
    }

    /// <summary>
    /// Verbose on the main switch raises the Microsoft and System sources only to Information; any
    /// other level holds them at Warning.
    /// </summary>
    public void SetAllLogsLevels(LogEventLevel level)
    {
        SetLogLevel(level);

        if (level == LogEventLevel.Verbose)
        {
            SetMicrosoftLogLevel(LogEventLevel.Information);
            SetSystemLogLevel(LogEventLevel.Information);
        }
        else
        {
            SetMicrosoftLogLevel(LogEventLevel.Warning);
            SetSystemLogLevel(LogEventLevel.Warning);
        }
    }

    private void SetMicrosoftLogLevel(LogEventLevel level)
    {
        _microsoftLevelSwitch.MinimumLevel = level;
    }

    public void SetSystemLogLevel(LogEventLevel level)
    {
        _systemLevelSwitch.MinimumLevel = level;
    }

    public static string GetLogDirectory()
    {
        // The root account (the service) logs to a machine-wide folder: /var/log on Linux, the
        // Library folder on macOS; any other user logs to the current user's local app data.
        var logsDirectory = Environment.UserName == "root" && OperatingSystem.IsLinux()
            ? Path.Combine("/var/log",
                PlatformConventionHelper.ConvertFileSystemObjectName("Velrabex"),
                PlatformConventionHelper.ConvertFileSystemObjectName("SSL VPN Client"))
            : Environment.UserName == "root"
            ? Path.Combine("/Library",
                "Application Support",
                PlatformConventionHelper.ConvertFileSystemObjectName("Velrabex"),
                "SSL VPN Client",
                "Logs"
            )
            : Path.Combine(FilesLocation.GetCurrentUserLocalAppDataDirPath(),"Logs");

        return logsDirectory;
    }

    public static string GetLogPath(string fileName)
    {
        return Path.Combine(GetLogDirectory(), fileName);
    }

    public LogEventLevel GetLoggingLevel()
    {
        return _levelSwitch.MinimumLevel;
    }
}
