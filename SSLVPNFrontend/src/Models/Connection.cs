/*
 * Keeps the client-side state of a single VPN connection and drives its connect, SSO, disconnect
 * and abort flows through the VPN service API. Two timers poll the service for status. A slow
 * poll, every 5 seconds, maps the reported state and errors onto `Status`. A fast poll, every 500
 * ms, runs only while a connect or disconnect is in progress and updates `ConnectingStatus`. Every
 * change to either property raises `ConnectionStateChanged` with a fresh `ConnectionData` snapshot
 * from `CollectData`, and the modal events receive snapshots the same way. Entry points store the
 * connection's details in fields before calling the service, because snapshots and business log
 * records are built from those fields.
 */
using System.Collections.Specialized;
using System.Web;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using ModuleApi.Messaging;
using ModuleApi.Messaging.Messages;
using ReactiveUI;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNCommon.ApiServices.Sessions;
using SSLVPNCommon.ApiServices.Sessions.Requests;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Models.Vpn;
using SSLVPNCommon.Utils;
using SSLVPNCommon.Utils.Scripts;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Messages;
using SSLVPNFrontend.Models.AddressBook;
using SSLVPNFrontend.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SSLVPNFrontend.Models;

public class Connection
{
    /// <summary>
    /// Static, so every `Connection` instance shares this one lock, even though the timeout counter
    /// it guards is per instance.
    /// </summary>
    private static readonly object _timeoutCounterLock = new();

    /// <summary>
    /// Case-insensitive matching lets service JSON in any property casing bind to `VpnStatus`,
    /// `CertificateError` and `MeshTechnicalException`.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
        { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Invoked with a snapshot whenever `Status` or `ConnectingStatus` actually changes. The
    /// constructor attaches `OnConnectionStateChanged` here, so that handler runs first and UI
    /// subscribers run after it.
    /// </summary>
    public ConnectionStatusChangedHandler ConnectionStateChanged;
    public ConnectionSuccessHandler ConnectionSuccess;
    public AddressBookPasswordRequestHandler RequestAddressBookPassword;
    private readonly IMessagePublisher _messagePublisher;
    private readonly Timer _connectionStatusTimer;
    private readonly Timer _connectingStatusTimer;
    private readonly CookieManager _cookieManager;
    private readonly ILogger _businessLogger;
    private ConnectionStatus _status;
    private OpenvpnState _connectingStatus;
    /// <summary>
    /// Written by the `Status` setter just before the new value is stored.
    /// `OnConnectionStateChanged` reads it to tell a lost connection (Connected then Disconnected)
    /// from other arrivals at Disconnected.
    /// </summary>
    private ConnectionStatus _previousStatus;
    /// <summary>
    /// Manual when the service reports no entry id or the user typed the details; Entry when the
    /// connection comes from the address book.
    /// </summary>
    private ConnectionSource _source;
    private int? _entryId;
    private string? _name;
    private string? _address;
    private string? _login;
    private string? _Password;
    private bool _isOtpEnabled;
    private string? _otpCode;
    private string? _certHash;
    private string? _certificateValidationErrors;
    private List<SSLVPNCommon.Utils.Certificate.CertificateDetails>? _certificateErrorChain = null;
    private Error? _connectionErrorCode = null;
    private string? _connectionErrorMessage = null;
    private string? _keysExpirationDate;
    private string? _ovpnFilePath;
    private readonly AddressBookManager _addressBookManager;
    private readonly IVpnApiService _vpnApiService;
    private readonly VpnServiceStateHandler _vpnServiceState;
    private readonly ITranslations _translations;
    private readonly ISessionApiService _sessionApiService;
    private readonly SharedLogging.Abstractions.ILog _logger;
    /// <summary>
    /// After this many consecutive 2-second status timeouts, the service is reported as down.
    /// </summary>
    private const int _serviceNotAvailableThreshold = 3;
    private int _timeoutsCounts;
    /// <summary>
    /// Each poll has its own protector, so the slow status poll and the fast connecting poll are
    /// guarded separately.
    /// </summary>
    private readonly ReentrancyProtector _getStatusProtector;
    private readonly ReentrancyProtector _getConnectingStatusProtector;
    /// <summary>
    /// Holds the SSO session request whose cookie update failed certificate validation.
    /// `CheckSessionRequestAndConnectBrivavikSso` replays it once the user has accepted the
    /// certificate.
    /// </summary>
    private SessionUpdateRequest? _lastSessionUpdateRequest;
    public INamedLoggerProvider LoggerProvider { get; }

    public ConnectionStatus Status
    {
        get => _status;
        // Assigning the current value does nothing: `_previousStatus` is left as it was and no
        // event is raised. This is why the repeated polls that report the same state every 5
        // seconds do not flood subscribers.
        set
        {
            if (_status == value)
                return;

            _previousStatus = _status;
            _status = value;
            ConnectionStateChanged?.Invoke(CollectData());
        }
    }

    public OpenvpnState ConnectingStatus
    {
        get => _connectingStatus;
        // Only the fast poll sets this. The same equality guard means each OpenVPN step is
        // announced once.
        private set
        {
            if (value == _connectingStatus)
                return;

            _connectingStatus = value;
            ConnectionStateChanged?.Invoke(CollectData());
        }
    }

    public event OpenConnectionModalHandler ShowConnectionModalHandler;
    public event CloseConnectionModalHandler CloseConnectionModalHandler;

    /// <summary>
    /// Forwards a snapshot to the subscribers so they can close the connection dialog. `withDelay`
    /// is true after a success and false after a disconnect or abort.
    /// </summary>
    private void CloseConnectionModal(bool withDelay)
    {
        CloseConnectionModalHandler.Invoke(CollectData(), withDelay);
    }

    public ConnectionType Type { get; private set; }
    /// <summary>
    /// Default port, used until an entry or manual parameters supply another one.
    /// `OpenVpnEntryConnect` does not change it.
    /// </summary>
    private ushort _port = 443;
    /// <summary>
    /// Replaced on every connect attempt. Cancelling it does not stop the HTTP call; it only marks
    /// an attempt as outdated, so `Connect` throws its result away.
    /// </summary>
    private CancellationTokenSource _cancellationToken = new ();

    /// <summary>
    /// No status handler is attached yet when `Status` is first set, so that initial assignment
    /// raises nothing. The status timer waits 10 seconds before its first tick and then fires every
    /// 5 seconds. The connecting timer stays idle until `PauseConnectionStatePolling` starts it.
    /// </summary>
    public Connection(AddressBookManager addressBookManager, IVpnApiService vpnApiService, IMessagePublisher messagePublisher, ISessionApiService sessionApiService, VpnServiceStateHandler vpnServiceState, INamedLoggerProvider loggerProvider, CookieManager cookieManager, ILogger businessLogger, ITranslations translations)
    {
        LoggerProvider = loggerProvider;
        _addressBookManager = addressBookManager;
        _vpnApiService = vpnApiService;
        _messagePublisher = messagePublisher;
        _vpnServiceState = vpnServiceState;
        _translations = translations;
        _sessionApiService = sessionApiService;
        _logger = loggerProvider.GetLogger(nameof(Connection));
        Status = ConnectionStatus.Disconnected;
        // Each tick queues the poll on the thread pool instead of running it on the timer's
        // callback thread.
        _connectionStatusTimer = new Timer(_ => { Task.Run(GetVpnServiceStatus); }, null, 10000, 5000);
        _connectingStatusTimer = new Timer(_ => { Task.Run(GetConnectingStatus); }, null, Timeout.Infinite, Timeout.Infinite);
        _cookieManager = cookieManager;
        _businessLogger = businessLogger;
        _getStatusProtector = new("GetStatusUnsafe", _logger);
        _getConnectingStatusProtector = new("GetConnectingStatusUnsafe", _logger);

        // Subscribing here means logging and success handling happen for every status change,
        // whether it comes from a poll or from a connect or disconnect call.
        ConnectionStateChanged += OnConnectionStateChanged;
    }

    /// <summary>
    /// Both the `Status` and `ConnectingStatus` setters raise the event, so the switch tests the
    /// snapshot's `Status` and not what actually changed. As `async void`, it runs without the
    /// caller waiting for it.
    /// </summary>
    private async void OnConnectionStateChanged(ConnectionData connectionData)
    {
        switch (connectionData.Status)
        {
            case ConnectionStatus.Disconnected:
                // the state changed to "connection lost"
                if (_previousStatus == ConnectionStatus.Connected)
                    await LogConnectionLostAsync();
                break;
            case ConnectionStatus.DisconnectedByUser:
                // the state changed to "disconnected by user"=> that happens when connection is closed from CLI
                if (_previousStatus == ConnectionStatus.Connected)
                    await LogDisconnectedFromCLI();
                break;
            // A change into Connected, whether from `Connect` or from a poll that finds a tunnel
            // started elsewhere, sends the client through the same success path.
            case ConnectionStatus.Connected:
                await OnConnectionSuccess();
                break;
        }
    }

    /// <summary>
    /// Notifies `ConnectionSuccess` when the connection belongs to an address book entry, refreshes
    /// the entry's details, clears the one-time code, writes the "established" business log and
    /// closes the dialog with a delay.
    /// </summary>
    private async Task OnConnectionSuccess()
    {
        _logger.LogDump(ELogSeverity.Debug, "Connection success");
        if (_entryId.HasValue)
        {
            ConnectionSuccess?.Invoke(_entryId.Value);

            // Entry details are refreshed from the address book, because a connection started
            // elsewhere, for example from the CLI, is only known here by its Id. An entry no longer
            // in the book keeps the details already known.
            var entry = _addressBookManager.Entries.FirstOrDefault(x => x.Id == _entryId);
            _name = entry?.Name ?? _name;
            switch (entry)
            {
                case BrivavikEntry brivavikEntry:
                    Type = ConnectionType.MESH;
                    _address = brivavikEntry.Address;
                    _isOtpEnabled = brivavikEntry.Otp;
                    break;
                case OpenVpnEntry openVpnEntry:
                    Type = ConnectionType.OVPN;
                    _ovpnFilePath = openVpnEntry.OvpnFilePath;
                    _isOtpEnabled = openVpnEntry.Otp;
                    break;
            }
        }

        // A one-time code is good for a single use, so it is cleared once the connection is up.
        _otpCode = string.Empty;

        // Log
        _businessLogger.LogInformation("Connection established {@SslVpnLogModel}", BusinessLog(_translations.ConnectionEstablished, SslVpnLogType.Up));

        CloseConnectionModal(true);
        return;
    }

    /// <summary>
    /// Stores the error so that `CollectData` and `BusinessLog` include it, moves to
    /// ErrorOnConnect, clears the one-time code and opens the dialog. The early return stops the
    /// poll, which sees the same `LastError` every 5 seconds, from logging and reopening the dialog
    /// again and again.
    /// </summary>
    private void OnConnectionFailure(Error errorCode, string errorMessage)
    {
        if (Status == ConnectionStatus.ErrorOnConnect)
            return;

        _logger.LogDebugDump("Generic connection failure", "Error code", errorCode, "Error message", errorMessage);

        // Set before `Status`, so the snapshot sent with the status change already carries the
        // error.
        _connectionErrorCode = errorCode;
        _connectionErrorMessage = errorMessage;
        Status = ConnectionStatus.ErrorOnConnect;

        _otpCode = string.Empty;

        _businessLogger.LogInformation("Error during establishing connection {@SslVpnLogModel}: {Error}", BusinessLog(_translations.ConnectionError, SslVpnLogType.Error), errorMessage);

        ShowConnectionModalHandler.Invoke(CollectData(), true);
    }

    /// <summary>
    /// Called when the service reports no error, so a later snapshot does not show an error that
    /// has already cleared.
    /// </summary>
    private void ResetLastErrorCodeAndMessage()
    {
        _connectionErrorCode = null;
        _connectionErrorMessage = null;
    }

    /// <summary>
    /// The `async` signature lets `OnConnectionStateChanged` await it, but the body does its work
    /// synchronously.
    /// </summary>
    private async Task LogConnectionLostAsync()
    {
        _businessLogger.LogError("Loss of the connection with {@SslVpnLogModel}", BusinessLog(_translations.ConnectionLost, SslVpnLogType.Error));
        _logger.LogDump(ELogSeverity.Warn, "Connection lost.");
    }

    private async Task LogDisconnectedFromCLI()
    {
        _businessLogger.LogInformation("Connection closed {@SslVpnLogModel}", BusinessLog(_translations.ConnectionClosed, SslVpnLogType.Stopped));
        _logger.Log(ELogSeverity.Info, "Connection closed.");
    }

    /// <summary>
    /// The certificate chain arrives as the service's `CertificateError`. Each element is wrapped
    /// in `CertificateDetails` so the dialog can show it, and the first one's fingerprint later
    /// becomes the accepted hash.
    /// </summary>
    private void OnConnectionFailedCertificateValidation(CertificateError certificateError)
    {
        if (Status == ConnectionStatus.ErrorOnCertificateValidation)
            return;

        _logger.LogDebugDump("Certificate validation error", "Message", certificateError.Message);

        // The details are set before the status, so every snapshot with this status carries them.
        _certificateValidationErrors = certificateError.Message;
        _certificateErrorChain = certificateError.CertificateChain.ConvertAll(x => new SSLVPNCommon.Utils.Certificate.CertificateDetails(new(x)));
        _connectionErrorCode = Error.BrivavikCertificateVerificationFailed;
        Status = ConnectionStatus.ErrorOnCertificateValidation;

        _businessLogger.LogInformation("Error during certificate validation {@SslVpnLogModel}: {Error}", BusinessLog(_translations.CertificateValidationError, SslVpnLogType.Error), certificateError.Message);

        ShowConnectionModalHandler.Invoke(CollectData(), true);
    }

    /// <summary>
    /// Fires when the service asks for a TOTP code and has also reported an expiration time for the
    /// keys. The dialog then shows the expiration date beside the code prompt.
    /// </summary>
    private void OnConnectionAboutToExpire(string expirationDate)
    {
        if (Status == ConnectionStatus.TotpNeeded)
            return;

        _logger.LogDebugDump("Connection is about to expire", "Expiration date", expirationDate);

        // `Status` is set before `_keysExpirationDate`, so the state-changed snapshot still has
        // the earlier date. The dialog snapshot below is taken after both fields are set.
        Status = ConnectionStatus.TotpNeeded;
        _keysExpirationDate = expirationDate;
        _otpCode = string.Empty;

        ShowConnectionModalHandler.Invoke(CollectData(), true);
    }

    /// <summary>
    /// Unlike the expiration variant, this clears `_keysExpirationDate`, so the dialog shows no
    /// expiration for a plain code request.
    /// </summary>
    private void OnConnectionTotpNeeded()
    {
        if (Status == ConnectionStatus.TotpNeeded)
            return;

        _logger.LogDump(ELogSeverity.Debug, "Totp code needed");

        Status = ConnectionStatus.TotpNeeded;
        _keysExpirationDate = null;
        _otpCode = string.Empty;

        ShowConnectionModalHandler.Invoke(CollectData(), true);
    }

    /// <summary>
    /// A separate status from TotpNeeded, so the dialog can tell a code needed after the
    /// configuration changed from an ordinary code request.
    /// </summary>
    private void OnConnectionTotpNeededAfterConfigurationUpdate()
    {
        if (Status == ConnectionStatus.TotpNeededAfterConfigurationUpdate)
            return;

        _logger.LogDump(ELogSeverity.Debug, "Totp code needed after configuration update");

        Status = ConnectionStatus.TotpNeededAfterConfigurationUpdate;
        _keysExpirationDate = null;
        _otpCode = string.Empty;

        ShowConnectionModalHandler.Invoke(CollectData(), true);
    }

    /// <summary>
    /// Opens the system browser for the SSO login with the current address and port.
    /// `HandleCallback` picks the flow up again when the browser redirects back.
    /// </summary>
    private void OnConnectionCookieNeeded()
    {
        if (Status == ConnectionStatus.WaitingForBrowserCallback)
            return;

        _logger.LogDump(ELogSeverity.Debug, "Authentification cookie required. Waiting for browser callback.");

        Status = ConnectionStatus.WaitingForBrowserCallback;
        NavigatorHelper.OpenNavigatorForAuth(_address, _port);
        ShowConnectionModalHandler.Invoke(CollectData(), true);
    }

    /// <summary>
    /// Runs only once the object is collected. It detaches the self-subscription and disposes both
    /// timers and the attempt token source.
    /// </summary>
    ~Connection()
    {
        ConnectionStateChanged -= OnConnectionStateChanged;
        _connectingStatusTimer.Dispose();
        _connectionStatusTimer.Dispose();
        _cancellationToken.Dispose();
    }

    /// <summary>
    /// Switches from the slow status poll to the fast connecting poll, which starts immediately and
    /// repeats every 500 ms.
    /// </summary>
    private void PauseConnectionStatePolling()
    {
        _connectionStatusTimer.Change(Timeout.Infinite, Timeout.Infinite);
        _connectingStatusTimer.Change(0, 500);
    }

    /// <summary>
    /// When `fetchNow` is true, both polls run once before the timers are switched, so callers see
    /// the state right after a disconnect. The slow poll then resumes after 5 seconds, not the 10
    /// used at start-up.
    /// </summary>
    public async Task ResumeConnectionStatePollingAsync(bool fetchNow)
    {
        if (fetchNow)
        {
            await GetConnectingStatus();
            await GetVpnServiceStatus();
        }

        _connectingStatusTimer.Change(Timeout.Infinite, Timeout.Infinite);
        _connectionStatusTimer.Change(5000, 5000);
    }

    /// <summary>
    /// Builds a new snapshot on each call. The certificate chain is copied into a new list, so the
    /// subscriber's list is separate from `_certificateErrorChain`; the detail objects inside it
    /// are the same ones.
    /// </summary>
    public ConnectionData CollectData() => new()
    {
        EntryId = _entryId,
        Status = _status,
        OpenvpnState = _connectingStatus,
        Type = Type,
        Name = _name,
        Address = _address,
        Port = _port,
        CertificateErrorChain = _certificateErrorChain?.ToList(),
        CertificateErrors = _certificateValidationErrors,
        ErrorCode = _connectionErrorCode,
        ErrorMessage = _connectionErrorMessage,
        KeyExpiration = _keysExpirationDate,
        Login = _login,
        Password = _Password,
        OtpCode = _otpCode,
        IsOtpEnabled = _isOtpEnabled,
        OvpnFilePath = _ovpnFilePath,
        CertHash = _certHash,
        AcceptCertificateHandler = () =>
        {
            // The handler captures this instance, so it reads the chain at the moment it is
            // called, not when the snapshot was built. The accepted hash is the SHA-256
            // fingerprint of the first certificate, or null when there is no chain.
            _certHash = _certificateErrorChain?.FirstOrDefault()?.Fingerprint.Sha256;
            return _certHash;
        },
        Source = _source
    };

    /// <summary>
    /// The slow poll. The timer and `ResumeConnectionStatePollingAsync` both call it, always
    /// through its protector.
    /// </summary>
    internal Task GetVpnServiceStatus()
    {
        return _getStatusProtector.Execute(GetStatusUnsafe);
    }

    private async Task GetStatusUnsafe()
    {
        // Any status request slower than 2 seconds is cancelled and counts toward the service-down
        // threshold.
        TimeSpan retrieveStatusTimeout = TimeSpan.FromSeconds(2);
        using var cancelSource = new CancellationTokenSource(retrieveStatusTimeout);
        
        try
        {
            // Any answer within the time limit, even a null one, means the service is reachable.
            // The service is therefore marked up and the timeout streak cleared before anything
            // else is checked.
            var status = await _vpnApiService.GetStatusAsync(cancelSource.Token);
            _vpnServiceState.SignalVpnServiceStateChanged(true, null);
            ResetServiceTimeoutCount();

            // We don't want status update before the address book is initialized
            if (!_addressBookManager.IsInitialized)
                return;

            // The service returned no status object, which is treated as no connection at all.
            if (status is null)
            {
                Status = ConnectionStatus.Disconnected;
                return;
            }

            // A connection this module did not start (found at start, or started by the CLI)
            // takes its entry's details from the address book, as a connection from a card does.
            if (status.Id != _entryId && _addressBookManager.Entries.FirstOrDefault(e => e.Id == status.Id) is { } entry)
                SetEntryFields(entry);
            // The service's id always wins. A null id marks the connection as manual, as the next
            // line sets.
            _entryId = status.Id;
            _source = status.Id == null ? ConnectionSource.Manual : ConnectionSource.Entry;
            // The checks run in priority order, so a status that needs a TOTP code is handled that
            // way even when `LastError` is also set. The first matching branch wins.
            if (status.TotpNeeded)
            {
                if (!string.IsNullOrEmpty(status.ExpirationTime))
                    OnConnectionAboutToExpire(status.ExpirationTime);
                else if (status.ConfigurationUpdated)
                    OnConnectionTotpNeededAfterConfigurationUpdate();
                else
                    OnConnectionTotpNeeded();
            }
            else if (status.LastError == Error.BrivavikAuthorizationCodeNeeded)
            {
                // The service needs a fresh SSO authorization code, so the browser is opened for
                // login.
                OnConnectionCookieNeeded();
            }
            else if (status.LastError == Error.BrivavikCertificateVerificationNeedValidation && status.LastErrorMessage != null)
            {
                // For this error the message text holds the JSON of the certificate chain, not
                // readable text. Without a message it falls through to the generic failure branch.
                var certificateError = JsonSerializer.Deserialize<CertificateError>(status.LastErrorMessage, JsonSerializerOptions)!;
                OnConnectionFailedCertificateValidation(certificateError);
            }
            else if (status.LastError != null)
            {
                OnConnectionFailure(status.LastError.Value, status.LastErrorMessage ?? "<no reason given>");
            }
            else
            {
                ResetLastErrorCodeAndMessage();
                // Any OpenVPN state not listed here, including null, is shown as Connecting. The
                // service reports None while no tunnel runs.
                Status = status.OpenvpnState switch
                {
                    OpenvpnState.Exiting => ConnectionStatus.Disconnecting,
                    OpenvpnState.Exited or OpenvpnState.None => ConnectionStatus.Disconnected,
                    OpenvpnState.Connected => ConnectionStatus.Connected,
                    OpenvpnState.Stopped or OpenvpnState.ExitingUserChanged => ConnectionStatus.DisconnectedByUser,
                    _ => ConnectionStatus.Connecting
                };
            }
            
            // Runs after whichever branch above was taken, including the error branches.
            if (status.HaveScriptToExecute)
            {
                await Task.Run(async () => await VpnScripts.RetrieveAndExecuteScript(_vpnApiService, _logger));

            }
        }
        catch (OperationCanceledException timeoutEx) when (timeoutEx.CancellationToken == cancelSource.Token)
        {
            _logger.LogDump(ELogSeverity.Warn, "Could not retrieve the status in the allotted time.",
                "Max time", retrieveStatusTimeout);
            // For example, with a threshold of 3, the first two consecutive timeouts only log; the
            // third signals the service as down and restarts the count.
            if (IsVpnServiceDown())
            {
                SignalServiceDown(new TimeoutException(
                    $"Can't sent request {_serviceNotAvailableThreshold} times in a row. Considering the vpn service as down.",
                    timeoutEx));
            }
        }
        catch (SocketException socketException)
        {
            // A socket error means the service endpoint cannot be reached, so the service is
            // signalled down at once, without waiting for the threshold.
            _logger.LogDump(ELogSeverity.Error, socketException, "Could not retrieve the status because of socket error.");
            SignalServiceDown(socketException);
        }
        catch (Exception e)
        {
            // Any other error, such as malformed status JSON, is treated as disconnected. The
            // service state is left unchanged.
            Status = ConnectionStatus.Disconnected;
            _logger.Log(ELogSeverity.Error, e, "An error occurred while getting the connection status.");
        }
    }

    /// <summary>
    /// Publishes the outage with its cause and shows the connection as disconnected, since its real
    /// state is unknown.
    /// </summary>
    private void SignalServiceDown(Exception ex)
    {
        _vpnServiceState.SignalVpnServiceStateChanged(false, ex);
        Status = ConnectionStatus.Disconnected;
    }

    /// <summary>
    /// Counts consecutive timeouts; a successful status call resets the count through
    /// `ResetServiceTimeoutCount`. It returns true only on the call that reaches the threshold, and
    /// clears the count then, so a continuing outage is reported again on every third timeout.
    /// </summary>
    private bool IsVpnServiceDown()
    {
        lock (_timeoutCounterLock)
        {
            _timeoutsCounts++;
            if (_timeoutsCounts >= _serviceNotAvailableThreshold)
            {
                _timeoutsCounts = 0;
                return true;
            }

            return false;
        }
    }

    private void ResetServiceTimeoutCount()
    {
        lock (_timeoutCounterLock)
            _timeoutsCounts = 0;
    }

    /// <summary>
    /// The fast poll, used while a connect or disconnect is running. It only updates
    /// `ConnectingStatus` and the entry id, never `Status`.
    /// </summary>
    private Task GetConnectingStatus()
    {
        return _getConnectingStatusProtector.Execute(GetConnectingStatusUnsafe);
    }

    private async Task GetConnectingStatusUnsafe()
    {
        try
        {
            // No timeout here: the call waits as long as the service takes.
            var status = await _vpnApiService.GetStatusAsync(CancellationToken.None);
            if (status is not null)
            {
                _entryId = status.Id;
                // A missing OpenVPN state reads as still connecting.
                ConnectingStatus = status.OpenvpnState ?? OpenvpnState.Connecting;

                // Errors are only cleared here, never set. Reporting them is left to the slow poll
                // once it resumes.
                if (status.LastError is null)
                {
                    ResetLastErrorCodeAndMessage();
                }
            }
        }
        catch (OperationCanceledException e)
        {
            // A failed or cancelled fast poll shows the connection as still connecting, instead of
            // as an error.
            ConnectingStatus = OpenvpnState.Connecting;
            _logger.LogDump(ELogSeverity.Warn, e, "Getting status was canceled.");
        }
        catch (Exception e)
        {
            ConnectingStatus = OpenvpnState.Connecting;
            _logger.Log(ELogSeverity.Error, e, "An error occurred while getting the connection status.");
        }
    }

    /// <summary>
    /// Shared body of every connect entry point. It returns true only when the service accepted the
    /// connection and the attempt was not replaced before the answer came back.
    /// </summary>
    private async Task<bool> Connect(Func<Task<HttpResponseMessage>> connectFunc)
    {
        // With the service down, the method returns false at once, without changing the status,
        // showing the dialog or touching polling.
        if (!_vpnServiceState.IsServiceConnected)
        {
            return false;
        }
        // Fast polling during the attempt feeds `ConnectingStatus` to the open dialog.
        PauseConnectionStatePolling();
        try
        {
            Status = ConnectionStatus.Connecting;

            // Shown without delay, so the dialog appears as soon as the attempt starts.
            ShowConnectionModalHandler.Invoke(CollectData(), false);

            // Cancelling the previous source marks any attempt still in flight as outdated. That
            // attempt then returns false at its own check below instead of overwriting the new
            // attempt's state.
            await _cancellationToken.CancelAsync();
            _cancellationToken = new CancellationTokenSource();
            var attemptToken = _cancellationToken.Token;
            using var response = await connectFunc.Invoke();
            // True when a later `Connect` or a `Disconnect` cancelled this attempt's source while
            // the request was running.
            if (attemptToken.IsCancellationRequested)
            {
                return false;
            }

            if (!response.IsSuccessStatusCode)
            {
                await HandleConnectionFail(response);
                return false;
            }

            var content = await response.Content.ReadAsStringAsync();
            // The success body is a `VpnStatus`. It is read only to learn whether a script must
            // run before the connection is reported as up.
            var connectionResult = JsonSerializer.Deserialize<VpnStatus>(content, JsonSerializerOptions)!;
            if (connectionResult.HaveScriptToExecute)
            {
                await Task.Run(async () => await VpnScripts.RetrieveAndExecuteScript(_vpnApiService, _logger));
            }

            // Raising Connected here starts `OnConnectionSuccess` through the state-changed
            // handler.
            Status = ConnectionStatus.Connected;

            return true;
        }
        catch (OperationCanceledException operationCanceled)
        {
            // The service may have a half-built tunnel, so the attempt is torn down before the
            // failure is shown. `Abort` leaves the status Disconnected, and the next line then
            // moves it to ErrorOnConnect.
            await Abort();

            OnConnectionFailure(Error.ConnectionTimedOut, operationCanceled.Message);
        }
        catch (Exception genericException)
        {
            await Abort();

            OnConnectionFailure(Error.ServiceInternalError, genericException.Message);
        }
        finally
        {
            // Always returns to slow polling, even after `Abort`, which has already resumed
            // polling once with an immediate fetch.
            await ResumeConnectionStatePollingAsync(false);
        }

        return false;
    }

    /// <summary>
    /// A manual connection has no name or entry id. The OTP is sent only when it is enabled, and no
    /// address book password is passed.
    /// </summary>
    public async Task BrivavikManualConnect(BrivavikManualConnectionParams connectionParams)
    {
        _name = null;
        _address = connectionParams.Address;
        _login = connectionParams.User;
        _Password = connectionParams.Password;
        _port = connectionParams.Port;
        _otpCode = connectionParams.Otp;
        _isOtpEnabled = connectionParams.IsOtpEnabled;
        _certHash = connectionParams.CertHash;
        Type = ConnectionType.MESH;
        _source = ConnectionSource.Manual;
        _entryId = null;
        await Connect(() => _vpnApiService.ConnectBrivavikAsync(connectionParams.Address,
            connectionParams.Port, connectionParams.User, connectionParams.Password,
            connectionParams.IsOtpEnabled ? connectionParams.Otp : null, null, connectionParams.CertHash));
    }

    /// <summary>
    /// Like the manual variant, but it keeps the entry id and name and passes the address book
    /// password along with the request.
    /// </summary>
    public async Task BrivavikEntryConnect(BrivavikEntryConnectionParams connectionParams)
    {
        _name = connectionParams.Name;
        _address = connectionParams.Address;
        _login = connectionParams.User;
        _Password = connectionParams.Password;
        _port = connectionParams.Port;
        _otpCode = connectionParams.Otp;
        _isOtpEnabled = connectionParams.IsOtpEnabled;
        _certHash = connectionParams.CertHash;
        Type = ConnectionType.MESH;
        _entryId = connectionParams.EntryId;
        _source = ConnectionSource.Entry;
        await Connect(() => _vpnApiService.ConnectBrivavikAsync(connectionParams.Address,
            connectionParams.Port, connectionParams.User, connectionParams.Password,
            connectionParams.IsOtpEnabled ? connectionParams.Otp : null, connectionParams.AddressBookPassword,
            connectionParams.CertHash, connectionParams.EntryId));
    }

    /// <summary>
    /// OpenVPN entry connections send only credentials, the OTP and the entry id. The service
    /// identifies the profile by the entry id, and the port and certificate hash are not sent.
    /// </summary>
    public async Task OpenVpnEntryConnect(BrivavikOpenVPNEntryConnectionParams connectionParams)
    {
        _name = connectionParams.Name;
        _address = connectionParams.Address;
        _login = connectionParams.User;
        _Password = connectionParams.Password;
        _otpCode = connectionParams.Otp;
        _isOtpEnabled = connectionParams.IsOtpEnabled;
        Type = ConnectionType.OVPN;
        _entryId = connectionParams.EntryId;
        _source = ConnectionSource.Entry;
        await Connect(() =>
            _vpnApiService.ConnectOpenVpnEntryAsync(connectionParams.User, connectionParams.Password,
                connectionParams.IsOtpEnabled ? connectionParams.Otp : null, connectionParams.AddressBookPassword,
                connectionParams.EntryId));
    }

    /// <summary>
    /// Replays the stored session request only when it targets the same firewall address and the
    /// same entry id, now carrying the certificate hash the user has just accepted. Any other call
    /// starts a fresh SSO login.
    /// </summary>
    public async Task CheckSessionRequestAndConnectBrivavikSso(string address, ushort port, string login, int? id, string certHash, string? addressBookPassword)
    {
        if (_lastSessionUpdateRequest is not null && _lastSessionUpdateRequest.FirewallAddress == address && _lastSessionUpdateRequest.EntryId == id)
        {
            await UpdateSessionCookieAndConnect(new()
            {
                Login = _lastSessionUpdateRequest.Login,
                Port = _lastSessionUpdateRequest.Port,
                FirewallAddress = _lastSessionUpdateRequest.FirewallAddress,
                AuthorizationCode = _lastSessionUpdateRequest.AuthorizationCode,
                CodeVerifier = _lastSessionUpdateRequest.CodeVerifier,
                EntryId = _lastSessionUpdateRequest.EntryId,
                CertHash = certHash
            }, addressBookPassword!);

            // Cleared only after the replay completes. If the replay fails certificate validation
            // again, the callback saves the request anew before this line clears it.
            _lastSessionUpdateRequest = null;
        }
        else
        {
            await BrivavikSsoConnect(address, port, login, id, certHash, addressBookPassword!);
        }
    }

    /// <summary>
    /// Marks the connection as manual and starts SSO with no entry id.
    /// </summary>
    public async Task ManualBrivavikSsoConnect(string address, ushort port, string login, string certHash, string? addressBookPassword)
    {
        _source = ConnectionSource.Manual;
        await BrivavikSsoConnect(address, port, login, null, certHash, addressBookPassword);
    }

    /// <summary>
    /// Forgets any pending replay and stores the SSO target. The address also serves as the display
    /// name.
    /// </summary>
    private async Task BrivavikSsoConnect(string address, ushort port, string login, int? id, string certHash, string? addressBookPassword)
    {
        _lastSessionUpdateRequest = null;
        _name = address;
        _address = address;
        _port = port;
        _login = login;
        Type = ConnectionType.MESH_SSO;
        _entryId = id;
        _certHash = certHash;

        await Connect(() => _vpnApiService.ConnectBrivavikSsoAsync(address, port, addressBookPassword, certHash, id));
    }

    /// <summary>
    /// If the id is not among the loaded entries, the main window is brought up and the address
    /// book password is requested for that id, instead of connecting.
    /// </summary>
    public async Task AddressBookEntryIdConnect(int id, string? addressBookPassword)
    {
        var entry = _addressBookManager.Entries.FirstOrDefault(e => e.Id == id);

        if (entry is null)
        {
            _messagePublisher.Publish(new RequestShowMainWindowMessage());

            RequestAddressBookPassword?.Invoke(id);
            return;
        }

        await AddressBookEntryConnect(entry, addressBookPassword);
    }


    public async Task AddressBookEntryConnect(IAddressBookEntry entry, string? addressBookPassword)
    {
        _source = ConnectionSource.Entry;
        // An unsupported entry kind stops here, before the status changes.
        if (!SetEntryFields(entry))
            return;

        Status = ConnectionStatus.Connecting;

        // An entry that is not complete gets no connect call. Polling is paused and left in fast
        // mode while the dialog asks for the missing details.
        if (!AddressBookEntryHelper.IsEntryComplete(entry))
        {
            PauseConnectionStatePolling();

            Status = ConnectionStatus.NotComplete;

            ShowConnectionModalHandler.Invoke(CollectData(), true);
        }
        else
        {
            // The service receives the whole entry and decides the protocol itself.
            await Connect(() =>
                _vpnApiService.ConnectAsync(entry, addressBookPassword));
        }
    }

    /// <summary>
    /// Takes the connection's details from the entry; false for an entry kind it does not handle.
    /// </summary>
    private bool SetEntryFields(IAddressBookEntry entry)
    {
        // Copies display and credential fields from the entry. OpenVPN entries have no address, so
        // their name is used as the address. A missing login becomes empty, except for SSO
        // entries, whose login comes from the session cookie and stays null when there is no
        // cookie.
        switch (entry)
        {
            case BrivavikEntry brivavikEntry:
                _name = brivavikEntry.Name;
                _address = brivavikEntry.Address;
                _login = brivavikEntry.Login ?? string.Empty;
                Type = ConnectionType.MESH;
                _port = brivavikEntry.Port;
                _Password = brivavikEntry.Password;
                _isOtpEnabled = brivavikEntry.Otp;
                _certHash = brivavikEntry.CertHash;
                _entryId = brivavikEntry.Id;
                break;
            case OpenVpnEntry openVpnEntry:
                _name = openVpnEntry.Name;
                _ovpnFilePath = openVpnEntry.OvpnFilePath;
                _address = openVpnEntry.Name;
                _login = openVpnEntry.Login ?? string.Empty;
                _Password = openVpnEntry.Password ?? string.Empty;
                Type = ConnectionType.OVPN;
                _isOtpEnabled = openVpnEntry.Otp;
                _entryId = openVpnEntry.Id;
                break;
            case BrivavikSsoEntryWithSessionCookie brivavikSsoEntryWSc:
                _name = brivavikSsoEntryWSc.Name;
                _address = brivavikSsoEntryWSc.Address;
                _login = brivavikSsoEntryWSc.SessionCookie?.Login;
                Type = ConnectionType.MESH_SSO;
                _port = brivavikSsoEntryWSc.Port;
                _certHash = brivavikSsoEntryWSc.CertHash;
                _entryId = brivavikSsoEntryWSc.Id;
                break;
            default:
                _logger.LogDebugDump("Not handled entry", "Type", entry.GetType());
                return false;
        }

        return true;
    }

    /// <summary>
    /// For example, the path `profiles/office.ovpn` gives `office` as both name and address. Null
    /// login or password fields are stored as empty for display, but the original values are sent
    /// to the service.
    /// </summary>
    public async Task ManualOpenVpnFileConnect(string ovpnFilePath, string login, string password, string otp)
    {
        _name = Path.GetFileNameWithoutExtension(ovpnFilePath);
        _address = Path.GetFileNameWithoutExtension(ovpnFilePath);
        _ovpnFilePath = ovpnFilePath;
        Type = ConnectionType.OVPN;
        _login = login ?? string.Empty;
        _Password = password ?? string.Empty;
        // An OTP counts as enabled whenever one is given, even an empty string.
        _isOtpEnabled = otp is not null;
        _otpCode = otp;
        _entryId = null;
        _source = ConnectionSource.Manual;

        await Connect(() => _vpnApiService.DirectConnectOpenVpnAsync(ovpnFilePath, login, password, otp));
    }

    /// <summary>
    /// Switches to fast polling and shows Disconnecting. It cancels any connect attempt in flight
    /// so that attempt throws its result away, then asks the service to disconnect. An exception
    /// from the service call still runs the final block and then propagates to the caller.
    /// </summary>
    public async Task Disconnect()
    {
        _logger.Log(ELogSeverity.Debug, "Disconnect");

        PauseConnectionStatePolling();

        // Remembered so the "closed" business log is written only when a live connection was
        // actually closed.
        var previousStatus = Status;

        Status = ConnectionStatus.Disconnecting;

        try
        {
            await _cancellationToken.CancelAsync();
            using var response = await _vpnApiService.DisconnectAsync();
            if (response.IsSuccessStatusCode)
            {
                Status = ConnectionStatus.Disconnected;
                if (previousStatus == ConnectionStatus.Connected)
                    _businessLogger.LogInformation("Connection closed {@SslVpnLogModel}", BusinessLog(_translations.ConnectionClosed, SslVpnLogType.Stopped));
                _logger.Log(ELogSeverity.Info, "Connection closed.");
            }
            else
            {
                // On a refused disconnect the status stays Disconnecting until the next poll
                // reports the real state.
                _businessLogger.LogInformation("Error while closing connection {@SslVpnLogModel}", BusinessLog(_translations.ConnectionClosedError, SslVpnLogType.Error));
                _logger.Log(ELogSeverity.Error, "Error while closing connection.");
            }
        }
        finally
        {
            // Polling resumes with an immediate fetch, so the shown state reflects the service
            // right after the request.
            CloseConnectionModal(false);
            await ResumeConnectionStatePollingAsync(true);
        }
    }

    /// <summary>
    /// Turns a non-success connect response into a dialog state. The body is expected to be a
    /// serialized `MeshTechnicalException`; an empty body is treated as an internal service error.
    /// </summary>
    private async Task HandleConnectionFail(HttpResponseMessage response)
    {
        _logger.LogDebugDump("Connection failed",
            "StatusCode", response.StatusCode,
            "Reason", response.ReasonPhrase);

        try
        {
            var errorContent = await response.Content.ReadAsStringAsync();
            var exception = string.IsNullOrEmpty(errorContent)
                ? new MeshTechnicalException(Error.ServiceInternalError, "No response data", response.StatusCode)
                : JsonSerializer.Deserialize<MeshTechnicalException>(errorContent, JsonSerializerOptions)!;
            switch (exception.Error)
            {
                case Error.BrivavikCertificateVerificationNeedValidation:
                    // The exception message holds the certificate chain JSON, in the same layout
                    // the status poll reads.
                    var certificateError = JsonSerializer.Deserialize<CertificateError>(exception.Message, JsonSerializerOptions)!;
                    OnConnectionFailedCertificateValidation(certificateError);
                    break;
                case Error.BrivavikTotpNeeded:
                    OnConnectionTotpNeeded();
                    break;
                // An early key expiration is handled as a TOTP request after a configuration
                // update.
                case Error.ERROR_KEY_EXPIRES_SOON:
                    OnConnectionTotpNeededAfterConfigurationUpdate();
                    break;
                case Error.BrivavikAuthorizationCodeNeeded:
                    // Needed because we authenticate whenever we connect
                    TryRemoveCurrentSessionCookie();
                    // Set directly, without the equality guard of `OnConnectionCookieNeeded`, so
                    // the browser opens on each such response.
                    Status = ConnectionStatus.WaitingForBrowserCallback;
                    NavigatorHelper.OpenNavigatorForAuth(_address, _port);
                    ShowConnectionModalHandler.Invoke(CollectData(), true);
                    break;
                default:
                    OnConnectionFailure(exception.Error, exception.Message);
                    break;
            }
        }
        catch (Exception jsonException)
        {
            _logger.LogDump(ELogSeverity.Error, jsonException, "An error occurred while deserializing the response.",
                "StatusCode", response?.StatusCode,
                "Reason", response?.ReasonPhrase);

            // Any failure while reading or dispatching the body, including one inside a handler
            // above, ends as a generic failure that shows the HTTP reason phrase.
            OnConnectionFailure(Error.ServiceInternalError, response?.ReasonPhrase ?? "<no reason given>");
        }
    }

    /// <summary>
    /// The stored cookie is deleted only for address book entries. Monitoring is stopped even for a
    /// manual connection, where the id is null.
    /// </summary>
    private void TryRemoveCurrentSessionCookie()
    {
        if (_entryId.HasValue)
        {
            _addressBookManager.DeleteSessionCookie(_entryId.Value);
        }

        _cookieManager.StopSessionCookieMonitoring(_entryId);
    }

    /// <summary>
    /// Errors from `Disconnect` are logged and not passed on, so a connect failure can still show
    /// its own error afterwards. The modal close and polling resume run here as well as inside
    /// `Disconnect`.
    /// </summary>
    public async Task Abort()
    {
        _logger.LogDebugDump("Abort connection");

        PauseConnectionStatePolling();

        try
        {
            try
            {
                await Disconnect();
            }
            catch (Exception e)
            {
                _logger.Log(ELogSeverity.Error, e, "Error while aborting connection");
            }
        }
        finally
        {
            CloseConnectionModal(false);
            await ResumeConnectionStatePollingAsync(true);
        }
    }

    /// <summary>
    /// Parses the browser redirect after SSO login. For example, `?code=abc&amp;user=u1` gives
    /// authorization code `abc` and login `u1`. The address, port, entry and certificate hash come
    /// from the fields set when SSO started.
    /// </summary>
    public async Task HandleCallback(Uri uri, string? addressBookPassword)
    {
        string queryString = uri.Query;

        NameValueCollection queryDictionary = HttpUtility.ParseQueryString(queryString);

        // The code verifier comes from the helper that opened the browser, so it matches the code
        // returned by that login.
        var updateRequest = new SessionUpdateRequest
        {
            Login = queryDictionary["user"],
            FirewallAddress = _address,
            Port = _port,
            AuthorizationCode = queryDictionary["code"],
            CodeVerifier = NavigatorHelper.CodeVerifier,
            EntryId = _entryId,
            CertHash = _certHash
        };

        await UpdateSessionCookieAndConnect(updateRequest, addressBookPassword);
    }

    /// <summary>
    /// Exchanges the authorization code for a session cookie, then stores or monitors it and
    /// connects. If the certificate check fails during the exchange, the request is saved for a
    /// replay after the user accepts the certificate.
    /// </summary>
    private async Task UpdateSessionCookieAndConnect(SessionUpdateRequest request, string? addressBookPassword)
    {
        var sessionCookie = await _sessionApiService.UpdateSessionCookie(request,
            (error) =>
            {
                _lastSessionUpdateRequest = request;
                OnConnectionFailedCertificateValidation(error);
            });

        if (sessionCookie is null) // UpdateSessionCookie is performing ErrorHandling and OnFailureCertificateValidation,
            return;

        // Runs on the UI thread because it updates the address book entries and publishes messages
        // that the UI consumes.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (_entryId is not null)
            {
                // The cookie is attached to the entry before connecting, so
                // `AddressBookEntryConnect` finds it through the entry's session data.
                var entry = _addressBookManager.UpdateEntrySessionCookie(_entryId, sessionCookie);
                _cookieManager.MonitorSessionCookie(_entryId, sessionCookie, RaiseAddressBookPropertyChanged);

                if (entry is not null) //Case where connection is initiated from an BRIVAVIK entry
                {
                    await AddressBookEntryConnect(entry, addressBookPassword);
                }
            }
            else //Case where connection is initiated manually
            {
                // Store cookie while user is not saving connection parameters  
                _messagePublisher.Publish(new UpdateManualModeSessionCookieMessage
                {
                    SessionCookie = sessionCookie
                });

                // For a manual connection the entry id is null. When the monitored cookie ends,
                // the published manual-mode cookie is cleared.
                _cookieManager.MonitorSessionCookie(_entryId, sessionCookie, ClearManualModeCookie);

                // The manual SSO connect passes no entry id and reuses the hash captured when SSO
                // began.
                await Connect(() =>
                    _vpnApiService.ConnectBrivavikSsoAsync(request.FirewallAddress,
                        request.Port, addressBookPassword, _certHash));
            }
        });
    }

    /// <summary>
    /// Forwarded through the dispatcher, so the property change is raised on the UI thread.
    /// </summary>
    private void RaiseAddressBookPropertyChanged()
    {
        Dispatcher.UIThread.InvokeAsync(() => _addressBookManager.RaisePropertyChanged());
    }

    private void ClearManualModeCookie()
    {
        _messagePublisher.Publish(new UpdateManualModeSessionCookieMessage() { SessionCookie = null });
    }

    /// <summary>
    /// Reads the current fields at call time. Callers therefore set the error code and connection
    /// details before logging, as `OnConnectionFailure` does.
    /// </summary>
    private SslVpnLogModel BusinessLog(string message, SslVpnLogType logType)
    {
        return new SslVpnLogModel(_name, _address, _login, _connectionErrorCode, message, logType);
    }
}
