/*
 * Forwards macOS session events: a session lock raises ActiveUserChanged, with the given user name
 * as the old user, while any other event type is only logged.
 */
using System;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNCommon.Models.Status;
using SSLVPNService.Services.VPN.Interfaces;

namespace SSLVPNService.Services.SessionMonitor;

public sealed class MacOSSessionMonitor : IMacOSSessionMonitor
{
    private readonly ILog _logger;

    public MacOSSessionMonitor(IVpnService vpnService, INamedLoggerProvider namedLoggerProvider)
    {
        _logger = namedLoggerProvider.GetLogger(nameof(MacOSSessionMonitor));
    }

    public event EventHandler<ActiveUserChangedEventArgs>? ActiveUserChanged;

    public void PostSessionStateEvent(ESessionEventType sessionEventType, string userName)
    {
        // Only SessionLock counts as a user change here, and the early return means the generic
        // state log below is written only for other event types.
        if (sessionEventType is ESessionEventType.SessionLock)
        {
            _logger.LogDebugDump("Raise ActiveUserChanged.", ("OldUser", userName));
            ActiveUserChanged?.Invoke(this,
                new ActiveUserChangedEventArgs() { OldUserName = userName });

            return;
        }

        _logger.LogDebugDump("Session state changed.", ("sessionEventType", sessionEventType));
    }
}
