/*
 * Acts as the host's Windows service lifetime and turns session logon and unlock notifications
 * into ActiveUserChanged events that carry the session's user name. The name comes from querying
 * Remote Desktop Services session information for the domain and the user, then joining the two.
 */
using System;
using Microsoft.Extensions.Options;
using SSLVPNService.Services.SessionMonitor.Generated;
using SharedLogging;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.RemoteDesktop;
using System.ComponentModel;

namespace SSLVPNService.Services.SessionMonitor;

public sealed class WindowsSessionMonitor : WindowsServiceLifetime, ISessionMonitor
{
    private readonly ILog _logger;

    public WindowsSessionMonitor(
        INamedLoggerProvider loggerProvider,
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> optionsAccessor)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor)
    {
        _logger = loggerProvider.GetLogger(nameof(WindowsSessionMonitor));
        // Without this the service does not receive session change notifications, so
        // OnSessionChange would not be called.
        CanHandleSessionChangeEvent = true;
    }

    public event EventHandler<ActiveUserChangedEventArgs>? ActiveUserChanged;

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        _logger.LogDebugDump("Session change detected.", "SessionId", changeDescription.SessionId, "Reason", changeDescription.Reason);

        // Only logon and unlock raise the event; other reasons such as lock or logoff are only
        // logged.
        if (changeDescription.Reason is SessionChangeReason.SessionLogon or SessionChangeReason.SessionUnlock)
        {
            var userName = this.GetSessionUserName((uint)changeDescription.SessionId) ?? string.Empty;
            _logger.LogDebugDump("Raise ActiveUserChanged.", "SessionId", changeDescription.SessionId, "NewUser", userName);
            ActiveUserChanged?.Invoke(this, new() { NewUserName = userName });
        }
    }

    private string GetSessionUserName(uint sessionId)
    {
        var domainName = this.GetSessionInfo(sessionId, WTS_INFO_CLASS.WTSDomainName);
        var userName = this.GetSessionInfo(sessionId, WTS_INFO_CLASS.WTSUserName);

        return $@"{domainName}\{userName}";
    }

    private unsafe string GetSessionInfo(uint sessionId, WTS_INFO_CLASS infoClass)
    {
        // On failure Win32Exception picks up the last Win32 error code, and the exception
        // propagates out of OnSessionChange.
        if (!PInvoke.WTSQuerySessionInformation(HANDLE.WTS_CURRENT_SERVER_HANDLE, sessionId, infoClass, out var buffer, out _))
        {
            throw new Win32Exception();
        }

        try
        {
            return buffer.ToString();
        }
        finally
        {
            // The buffer allocated by WTS is freed even if converting it to a string throws.
            PInvoke.WTSFreeMemory(buffer.Value);
        }
    }
}
