/*
 * Polls the backend status every five seconds on a background task. When the reported address book
 * update time moves forward, it disconnects any active connection and reloads the address book
 * through the access-management view model. Start launches the loop and subscribes to session
 * logout, which posts a logout event. Dispose cancels the loop and unsubscribes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Labs.Notifications;
using SSLVPNCommon.Models.Status;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNFrontend.ApiServices.Status;
using SSLVPNFrontend.Models;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend.Utils;

internal sealed class BackendStatusHandler : IDisposable
{
    public BackendStatusHandler(IStatusApiService statusApiService, INamedLoggerProvider loggerProvider, SslVpnAccessManagementViewModel accessManagementViewModel, Connection connectionService)
    {
        _statusApiService = statusApiService;
        _accessManagementViewModel = accessManagementViewModel;
        _connectionService = connectionService;
        
        _checkPeriod = TimeSpan.FromSeconds(5);

        _logger = loggerProvider.GetLogger("BackendStatusHandler");
    }

    public void Start()
    {
        // The token source is never reset to null, so every call after the first, including one
        // made after Dispose, returns here.
        if (_cancelSource != null)
        {
            return;
        }
        
        _cancelSource = new CancellationTokenSource();
        // The task is kept so that Dispose can chain the disposal of the token source to the end
        // of the loop.
        _backendStatusTask = Task.Run(() => BackendStatusLoop(_cancelSource.Token));

        NativeSystemEventManager.Current.SessionLogout += Current_SessionLogout;
    }

    private void Current_SessionLogout(object sender, SystemEventArgs e)
    {
        _statusApiService.PostSessionStateAsync(ESessionEventType.LogOut, CancellationToken.None);
    }

    private async Task BackendStatusLoop(CancellationToken cancellationToken)
    {
        // Holds the last status that was fetched successfully. The first success only sets this
        // baseline and triggers no reload.
        ServiceStatus? previousStatus = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                ServiceStatus? currentStatus = null;
                try
                {
                    currentStatus = await _statusApiService.GetStatus(cancellationToken);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _logger.LogFormat(ELogSeverity.Warn, e, "An error occurred when getting backend status.");
                }

                if (currentStatus is not null)
                {
                    // Check if address book change requires disconnection
                    if (previousStatus is not null)
                    {
                        // For example, a previous time T1 and a later current time T2 trigger one
                        // reload, while equal times do nothing. The reload is awaited, so the next
                        // poll waits for it.
                        if (previousStatus.LastAddressBookUpdateTime < currentStatus.LastAddressBookUpdateTime)
                        {
                            await HandleAddressBookChanged();
                        }
                    }
                    
                    previousStatus = currentStatus;
                }

                // The delay observes the token, so a cancel during the wait ends the loop through
                // the catch below.
                await Task.Delay(_checkPeriod, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore
        }
    }

    private async Task HandleAddressBookChanged()
    {
        _logger.LogDebugDump("Address book changed");
        try
        {
            // Disconnecting comes before the reload. If it throws, the reload is skipped and only
            // the warning below is logged.
            var connectionStatus = _connectionService.CollectData();
            if (!connectionStatus.IsDisconnected)
            {
                await _connectionService.Disconnect();
            }

            // The task that FetchAddressBook returns is awaited, so its failures also reach the
            // catch below.
            await Avalonia.Threading.Dispatcher.UIThread.Invoke(_accessManagementViewModel.FetchAddressBook);
        }
        catch (Exception e)
        {
            _logger.LogFormat(ELogSeverity.Warn, e, "An error occurred when fetching address book.");
        }
    }

    public void Dispose()
    {
        if (_cancelSource is null)
        {
            return;
        }
        
        _cancelSource.Cancel();
        // The token source is disposed once the loop has ended (through the caught
        // OperationCanceledException). Not waited on here: a reload the loop runs needs the UI
        // thread this is called on.
        var cancelSource = _cancelSource;
        _backendStatusTask?.ContinueWith(_ => cancelSource.Dispose());

        NativeSystemEventManager.Current.SessionLogout -= Current_SessionLogout;
    }

    private IStatusApiService _statusApiService;
    private SslVpnAccessManagementViewModel _accessManagementViewModel;
    private Connection _connectionService;
    private readonly TimeSpan _checkPeriod;

    private Task? _backendStatusTask;
    private CancellationTokenSource? _cancelSource;
    private readonly ILog _logger;
}
