/*
 * Watches the local process that started the current VPN connection while the tunnel is up, and
 * stops the VPN keepalive if that process goes away or its executable path changes. InitWatchdog
 * stores the polling interval and subscribes to the tunnel events. Tunnel up starts a background
 * polling task, and tunnel closed cancels that task and waits for it. The task field and the
 * cancellation source are shared between the event handlers and the polling loop.
 */
using System;
using System.Diagnostics;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNService.Services.Keepalive.Interfaces;
using SSLVPNService.Services.VPN.Interfaces;
using SSLVPNService.Services.Watchdog.Interfaces;

namespace SSLVPNService.Services.Watchdog;

public class MacOSProcessWatchdog : IMacOSProcessWatchDog
{
    private readonly ILog _logger;
    private readonly IVpnService _vpnService;
    private readonly IVpnKeepAliveService _keepAliveService;

    /// <summary>
    /// A new source is made for each loop, and the constructor's instance lets ResetWatchdog cancel
    /// before any tunnel has come up.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    private Task? _watchProcessTask;
    private TimeSpan _interval;

    public MacOSProcessWatchdog(INamedLoggerProvider loggerProvider, IVpnService vpnService, IVpnKeepAliveService keepaliveService)
    {
        _logger = loggerProvider.GetLogger(nameof(MacOSProcessWatchdog));
        _vpnService = vpnService;
        _keepAliveService = keepaliveService;

        _cancellationTokenSource = new CancellationTokenSource();

        _logger.LogDebugDump("Created.");
    }

    /// <inheritdoc />
    public void InitWatchdog(TimeSpan interval)
    {
        // The polling task reads this value when it starts, so it must be set before the tunnel
        // comes up.
        _interval = interval;

        _vpnService.VpnTunnelUp += OnVpnTunnelUp;
        _vpnService.VpnTunnelClosed += OnVpnTunnelClosed;

        _logger.LogDebugDump("Initialized.");
    }


    private void OnVpnTunnelClosed(object? sender, EventArgs e)
    {
        ResetWatchdog();
    }

    private void OnVpnTunnelUp(object? sender, EventArgs e)
    {
        StartTask();
    }

    private void StartTask()
    {
        // A second tunnel-up event with no reset in between throws here, so a close or
        // ResetWatchdog must come between two starts.
        if (_watchProcessTask is not null)
        {
            throw new InvalidOperationException();
        }

        // Without the PID of the initiating client there is nothing to watch, so starting fails
        // outright.
        var pidThatInitiatedTheCurrentConnection = _vpnService.GetProcessIdThatInitiatedTheCurrentConnection() ??
                                                throw new InvalidOperationException(
                                                    "Client process PID information is required on macOS");

        _cancellationTokenSource = new CancellationTokenSource();
        _watchProcessTask = Task.Run(() =>
        {
            return WatchProcess(pidThatInitiatedTheCurrentConnection, _interval, _cancellationTokenSource.Token);
        });
    }

    /// <summary>
    /// Cancellation only logs. Any other failure, such as the process vanishing, exiting, losing
    /// its main module or changing path, ends in the general catch, which stops the keepalive.
    /// </summary>
    private async Task WatchProcess(int processId, TimeSpan interval, CancellationToken cancellationToken)
    {
        _logger.LogDebugDump("Watch process task starting.", ("PID", processId));

        try
        {
            var process = System.Diagnostics.Process.GetProcessById(processId);

            if (process.MainModule == null)
            {
                throw new Exception("missing process main module.");
            }

            var initialProcessPath = process.MainModule.FileName;

            _logger.LogDebugDump(
                "Watchdog loop starting.",
                ("PID", processId),
                ("ProcessName", process.ProcessName),
                ("MainModule", initialProcessPath)
            );

            while (cancellationToken.IsCancellationRequested is false)
            {
                if (process.HasExited)
                {
                    _logger.LogDebugDump(
                        "Process has exited.",
                        ("PID", processId)
                    );

                    throw new Exception("process exited");
                }

                process.Dispose();
                // Fetching the process again each round catches a PID that was reused by a
                // different executable, because its main module path then differs from the one
                // captured at the start.
                process = System.Diagnostics.Process.GetProcessById(processId);
                if (process.MainModule?.FileName != initialProcessPath)
                {
                    throw new Exception("process path changed");
                }

                // A cancel during the wait throws OperationCanceledException, which the first
                // catch handles quietly.
                await Task.Delay(interval, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebugDump("Watching process was canceled.");
        }
        catch (Exception e)
        {
            _logger.LogDump(ELogSeverity.Warn,
                "Stopped watching process.",
                ("Reason", e.Message)
            );

            //Ask service to stop VPN keepalive
            _logger.LogDebugDump("Ask keepAliveService to stop current VPN tunnel.");
            _keepAliveService.StopVpnKeepalive();
        }
        finally
        {
            _logger.LogDebugDump("Watch process task ended.");
        }
    }


    public void ResetWatchdog()
    {
        // Cancel, then block until the loop finishes, so that a later StartTask sees a null task
        // and two loops never run at once.
        _cancellationTokenSource?.Cancel();
        _watchProcessTask?.GetAwaiter().GetResult();
        _watchProcessTask = null;
    }

    public void RemoveWatchdog()
    {
        ResetWatchdog();

        _vpnService.VpnTunnelUp -= OnVpnTunnelUp;
        _vpnService.VpnTunnelClosed -= OnVpnTunnelClosed;

        // The loop has already ended at this point, so disposing the source cannot affect a
        // running wait.
        _cancellationTokenSource?.Dispose();
    }
}
