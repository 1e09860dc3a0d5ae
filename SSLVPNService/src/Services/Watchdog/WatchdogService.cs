/*
 * Arms a one-shot timer while a VPN tunnel is up. If that timer expires without being reset, the
 * watchdog removes itself and asks the keepalive service to stop the VPN. InitWatchdog must run
 * first to create the timer. After that, tunnel-up and tunnel-closed events from the VPN service
 * start and stop it, and ResetWatchdog restarts the countdown.
 */
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNService.Services.Keepalive.Interfaces;
using SSLVPNService.Services.VPN.Interfaces;
using System;
using System.Timers;
using SSLVPNService.Services.Watchdog.Interfaces;
using timer = System.Timers.Timer;

namespace SSLVPNService.Services.Watchdog;

internal sealed class WatchdogService : IWatchdogService, IWatchdog
{
    private readonly ILog _logger;
    private readonly IVpnKeepAliveService _vpnKeepAliveService;

    /// <summary>
    /// Null until InitWatchdog runs, and null again after RemoveWatchdog or an expiry.
    /// </summary>
    private timer? _watchdogTimer;
    private readonly object _lock = new();

    public WatchdogService
    (
        INamedLoggerProvider loggerProvider,
        IVpnKeepAliveService vpnKeepAliveService,
        IVpnService vpnService
    )
    {
        _logger = loggerProvider.GetLogger(nameof(WatchdogService));
        _vpnKeepAliveService = vpnKeepAliveService;

        vpnService.VpnTunnelUp += OnVpnTunnelUp;
        vpnService.VpnTunnelClosed += OnVpnTunnelClosed;

        _logger.LogDebugDump("Created.");
    }

    public void InitWatchdog(TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(interval), "Interval must be greater than zero.");
        }

        lock (_lock)
        {
            // The lock is reentrant, so RemoveWatchdog can take it again on this thread while
            // disposing the old timer.
            if (_watchdogTimer != null)
            {
                RemoveWatchdog();
                _logger.Log(ELogSeverity.Info, "Removed previous timer.");
            }

            // Created disabled, so it only counts once a tunnel-up event calls StartWatchdog.
            _watchdogTimer = new timer(interval);
            _watchdogTimer.Elapsed += OnWatchdogElapsed;
            // Fires once per start; after expiry Enabled is false until Start is called again.
            _watchdogTimer.AutoReset = false;
        }

        _logger.LogDebugDump("Initialized.", "Interval", interval);
    }

    private void StartWatchdog()
    {
        lock (_lock)
        {
            if (_watchdogTimer == null)
            {
                _logger.Log(ELogSeverity.Info, "Not initialized, nothing to start.");
                return;
            }

            _watchdogTimer.Start();
        }

        _logger.LogDebugDump("Started", "Interval", _watchdogTimer.Interval);
    }

    private void StopWatchdog()
    {
        lock (_lock)
        {
            if (_watchdogTimer == null)
            {
                _logger.Log(ELogSeverity.Info, "Not initialized, nothing to stop.");
                return;
            }

            _watchdogTimer.Stop();
        }

        _logger.Log(ELogSeverity.Info, "Stopped.");
    }

    private async void OnWatchdogElapsed(object? sender, ElapsedEventArgs e)
    {
        _logger.Log(ELogSeverity.Warn, "Interval elapsed, closing VPN connection.");
        // The disposed timer is nulled, so later tunnel-up events start nothing until InitWatchdog
        // runs again.
        RemoveWatchdog();
        await _vpnKeepAliveService.StopVpnKeepalive();
    }

    public void ResetWatchdog()
    {
        lock (_lock)
        {
            // Only a running timer is reset, so a reset before tunnel-up or after expiry never
            // arms it.
            if (_watchdogTimer != null && _watchdogTimer.Enabled)
            {
                // Start alone on an enabled timer keeps the current countdown, so toggling is
                // needed; with a 30 s interval, a reset at 25 s gives a fresh 30 s.
                _watchdogTimer.Stop();
                _watchdogTimer.Start();
                _logger.LogDebugDump("Reset done.", "Interval", _watchdogTimer.Interval);
            }
        }
    }

    public void RemoveWatchdog()
    {
        lock (_lock)
        {
            if (_watchdogTimer == null)
            {
                _logger.Log(ELogSeverity.Info, "Not initialized, no watchdog to remove.");
                return;
            }

            _watchdogTimer.Stop();
            _watchdogTimer.Dispose();
            _watchdogTimer = null;
        }

        _logger.Log(ELogSeverity.Info, "Stopped and deleted.");
    }

    private void OnVpnTunnelUp(object? sender, EventArgs e)
    {
        _logger.Log(ELogSeverity.Info, "New VPN tunnel up detected.");

        StartWatchdog();
    }

    private void OnVpnTunnelClosed(object? sender, EventArgs e)
    {
        _logger.Log(ELogSeverity.Info, "VPN tunnel closed, stopping watchdog.");

        // Stop keeps the timer, so the next tunnel-up starts a full interval again.
        StopWatchdog();
    }
}
