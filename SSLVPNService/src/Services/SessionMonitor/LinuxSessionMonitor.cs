/*
 * The constructor starts StartAsync without awaiting it, so the connection, the first active user
 * and the watcher are set up in the background. Any failure during that setup ends in a warning
 * log rather than an exception. After setup, each seat property change that touches ActiveSession
 * looks up the session's user name and stores it in _activeUser. The previous value of _activeUser
 * becomes the OldUserName of the event raised for that change.
 */
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNService.Services.SessionMonitor.Generated;
using Tmds.DBus.Protocol;

namespace SSLVPNService.Services.SessionMonitor;

/// <summary>
/// Follows the active session of seat0 through systemd-logind on the system bus, and raises
/// ActiveUserChanged with the users of the sessions before and after a switch. Without logind
/// (no system bus, as in some containers), nothing is raised.
/// </summary>
public sealed class LinuxSessionMonitor : ISessionMonitor, IDisposable
{
    private const string LogindName = "org.freedesktop.login1";
    private const string SeatPath = "/org/freedesktop/login1/seat/seat0";

    private readonly ILog _logger;
    private DBusConnection? _connection;
    private IDisposable? _watcher;
    private string? _activeUser;

    public event EventHandler<ActiveUserChangedEventArgs>? ActiveUserChanged;

    public LinuxSessionMonitor(INamedLoggerProvider loggerProvider)
    {
        _logger = loggerProvider.GetLogger(nameof(LinuxSessionMonitor));
        // The task is discarded on purpose: StartAsync catches its own exceptions, so nothing
        // escapes unobserved.
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            _connection = new DBusConnection(DBusAddress.System!);
            await _connection.ConnectAsync();
            var logind = new DBusService(_connection, LogindName);
            var seat = logind.CreateSeat(SeatPath);
            // Item2 of the active-session pair is the session's object path, which is what
            // GetUserAsync resolves to a user name.
            _activeUser = await GetUserAsync(logind, (await seat.GetActiveSessionAsync()).Item2);
            _watcher = await seat.WatchPropertiesChangedAsync(async (exception, properties) =>
            {
                if (exception is not null || !properties.HasActiveSessionChanged)
                    return;
                // When the signal reports the change without carrying the new value, the active
                // session is read again from the seat.
                var session = properties.ActiveSession ?? await seat.GetActiveSessionAsync();
                var newUser = await GetUserAsync(logind, session.Item2);
                // The old user is captured before being overwritten; on the first switch it is the
                // user read during startup.
                var oldUser = _activeUser;
                _activeUser = newUser;
                _logger.LogDebugDump("Active session changed.", "OldUser", oldUser, "NewUser", newUser);
                ActiveUserChanged?.Invoke(this, new ActiveUserChangedEventArgs { OldUserName = oldUser, NewUserName = newUser });
            }, emitOnCapturedContext: false);
            _logger.LogDebugDump("Following the active session.", "ActiveUser", _activeUser);
        }
        catch (Exception ex)
        {
            _logger.LogDump(ELogSeverity.Warn, ex, "The active session cannot be followed (no logind on the system bus).");
        }
    }

    private static Task<string> GetUserAsync(DBusService logind, ObjectPath sessionPath) => logind.CreateSession(sessionPath).GetNameAsync();

    /// <summary>
    /// The watcher is disposed before the connection it depends on.
    /// </summary>
    public void Dispose()
    {
        _watcher?.Dispose();
        _connection?.Dispose();
    }
}
