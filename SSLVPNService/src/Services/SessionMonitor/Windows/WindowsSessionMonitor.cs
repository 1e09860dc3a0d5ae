/*
 * Windows service lifetime that stops the VPN keep-alive when a Windows session disconnects or
 * logs off while a tunnel is up. Tunnel events from the VPN service set and clear the owner
 * session id, and session-change callbacks read it, so that field is the only state shared between
 * the two paths. While no tunnel is up the id is null and every session change is ignored.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SharedLogging.Logging;
using SharedLogging.Logging.Extensions;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNService.Extensions.Exceptions;
using SSLVPNService.Services.Keepalive.Interfaces;
using SSLVPNService.Services.VPN.Interfaces;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace SSLVPNService.Services.SessionMonitor.Windows
{
    [SupportedOSPlatform("windows")]
    public class WindowsSessionMonitor : WindowsServiceLifetime
    {
        /// <summary>
        /// The logger used to log messages from the service
        /// </summary>
        private readonly ILog _logger;
        /// <summary>
        /// The VPN Service
        /// </summary>
        private readonly IVpnService _vpnService;
        /// <summary>
        /// The VPN keep-alive service
        /// </summary>
        private readonly IVpnKeepAliveService _keepAliveService;

        /// <summary>
        /// When the VPN is connected, records the owner Windows session id.
        /// </summary>
        private int? _vpnOwnerId;

        /// <summary>
        /// The constructor for the <see cref="WindowsSessionMonitor"/> class.
        /// </summary>
        public WindowsSessionMonitor(
            INamedLoggerProvider loggerProvider,
            IHostEnvironment environment,
            IHostApplicationLifetime applicationLifetime,
            ILoggerFactory loggerFactory,
            IOptions<HostOptions> optionsAccessor,
            IVpnService vpnService,
            IVpnKeepAliveService keepaliveService)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor)
        {
            _logger = loggerProvider.GetLogger(nameof(WindowsSessionMonitor));
            _vpnService = vpnService;
            // Without this flag the base lifetime never routes session-change notifications to
            // OnSessionChange.
            CanHandleSessionChangeEvent = true;
            // Subscribed once in the constructor; the handlers stay attached for the life of this
            // object.
            _vpnService.VpnTunnelUp += OnVpnTunnelUp;
            _vpnService.VpnTunnelClosed += OnVpnTunnelClosed;
            _keepAliveService = keepaliveService;

            _logger.LogDebugDump("Created.");
        }

        /// <inheritdoc/>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            _logger.LogDebugDump("Session change detected");

            // Null means no tunnel has come up yet, or the last one was closed.
            if (!_vpnOwnerId.HasValue)
            {
                _logger.LogDebugDump("VPN Owner ID is null. Ignoring session change.");
                return;
            }

            // Only disconnect and logoff matter; logon, lock and other reasons fall through with
            // no action.
            if (changeDescription.Reason == SessionChangeReason.SessionDisconnect ||
                changeDescription.Reason == SessionChangeReason.SessionLogoff)
            {
                // With owner 1, a logoff of session 2 stops the keep-alive, while a logoff of
                // session 1 does nothing.
                if (changeDescription.SessionId != _vpnOwnerId)
                {
                    _logger.LogDump(ELogSeverity.eWARN, "Session changed, was connected, but tunnel creator has another session Id, disconnecting VPN.",
                        nameof(changeDescription.SessionId), changeDescription.SessionId,
                        "VPNOwnerId", _vpnOwnerId);
                    // Only the keep-alive stops here; the owner id stays set until the
                    // tunnel-closed event clears it.
                    _keepAliveService.StopVpnKeepalive();
                }
            }
        }

        private void OnVpnTunnelUp(object? sender, EventArgs e)
        {
            try
            {
                // Records the session attached to the physical console when the tunnel comes up,
                // not the session of whoever asked for the tunnel.
                _vpnOwnerId = WTSGetActiveConsoleSessionId();
            }
            catch (Exception ex)
            {
                _logger.Log(ELogSeverity.eERROR, ex, "Failed to get active console session ID.");
                // On failure the assignment is skipped, so the previous owner id is kept, and the
                // exception reaches whoever raised VpnTunnelUp.
                throw new InternalException(
                    Error.OpenVpnStartFailed,
                    "Failed to get active console session ID.");
            }
            _logger.LogDebugDump("VPN Owner ID updated.", "VPNOwnerId", _vpnOwnerId);
        }

        private void OnVpnTunnelClosed(object? sender, EventArgs e)
        {
            // Clearing the id makes later session changes ignored until the next tunnel-up.
            _vpnOwnerId = null;
            _logger.LogDebugDump("VPN Owner ID reset to null");
        }

        /// <summary>
        /// ExactSpelling makes the runtime bind to this exact export name, without trying A or W
        /// suffixed variants.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "WTSGetActiveConsoleSessionId", ExactSpelling = true)]
        private static extern int WTSGetActiveConsoleSessionId();
    }
}
