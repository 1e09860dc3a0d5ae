/*
 * Drives the connection modal. Open stores the latest ConnectionData and, on the closed-to-open
 * path, subscribes to the connection's state changes; each change is moved to the UI thread and
 * routed through a status-to-handler table. Each handler sets the text, level and SSO flag of
 * StateDisplay, starts, stops or reverses the animation, shows or hides the credential and
 * certificate error forms, and toggles the connect button. All three commands hide the credential
 * form and hand off to injected handlers; the certificate command accepts the certificate, passes
 * its hash on, then reconnects with the form's values. RequestFocus names the form field the view
 * should focus.
 */
using System;
using ModuleApi;
using Avalonia.Threading;
using ReactiveUI;
using SharedLogging.Abstractions.Extensions;
using SharedUi;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Utils.Controls;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Windows.Input;
using DynamicData;
using SSLVPNFrontend.Models;
using ModuleApi.Messaging;

namespace SSLVPNFrontend.ViewModels.ConnectionModal;

public class ConnectionModalViewModel : ViewModelBase, IModalContract
{
    private readonly SharedLogging.Abstractions.ILog _logger;
    private readonly AbortConnectionHandler _abortConnectionHandler;
    private readonly ConnectionModalCertificateAcceptHandler _validateCertificateHandler;
    private readonly ConnectionModalFormConnectHandler _connectHandler;
    private readonly ITranslations _translations;

    /// <summary>
    /// Last OpenVPN state seen by UpdateStateInternal; the animation is only told about a state
    /// when it differs from this one.
    /// </summary>
    private SSLVPNCommon.Models.Vpn.OpenvpnState? _previousOpenVpnState;
    private ConnectionData? _connectionData;
    /// <summary>
    /// Password taken from the latest ConnectionData whenever the form is filled; it stands in for
    /// a blank password field and is cleared once ExecuteConnect has handed its data to the connect
    /// handler.
    /// </summary>
    private string? _currentConnectionPasswordStore;

    /// <summary>
    /// Null-forgiving view of _connectionData, valid only after Open has stored data; reading
    /// members through it before then throws.
    /// </summary>
    private ConnectionData SecuredConnectionData => _connectionData!;

    /// <summary>
    /// Built anew on each read, mapping each status to the handler that reshapes the modal;
    /// Disconnected and DisconnectedByUser share one handler, and a status missing from the table
    /// changes nothing beyond the server name.
    /// </summary>
    private Dictionary<ConnectionStatus, Action<ConnectionData>> ConnectionStatusActions => new()
    {
        {ConnectionStatus.Connecting, ApplyConnectingState},
        {ConnectionStatus.NotComplete, ApplyNotCompleteState},
        {ConnectionStatus.Connected, ApplyConnectedState},
        {ConnectionStatus.ErrorOnCertificateValidation, ApplyCertificateErrorState},
        {ConnectionStatus.ErrorOnConnect, ApplyErrorState},
        {ConnectionStatus.TotpNeeded, ApplyTotpNeededState},
        {ConnectionStatus.TotpNeededAfterConfigurationUpdate, ApplyTotpNeededAfterConfigurationUpdateState},
        {ConnectionStatus.Disconnecting, ApplyDisconnectingState},
        {ConnectionStatus.WaitingForBrowserCallback, ApplyWaitForCallbackState},
        {ConnectionStatus.Disconnected, ApplyDisconnectedState},
        {ConnectionStatus.DisconnectedByUser, ApplyDisconnectedState},
    };
    

    public Models.Connection Connection { get; }
    public ICommand AbortConnectionCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand ValidateCertificateCommand { get; }
    public ConnectionModalVisibilityComponent Visibility { get; }
    public ConnectionAnimationViewModel Animation { get; }
    public ConnectionStateDisplayViewModel StateDisplay { get; }
    public ErrorFormViewModel ErrorForm { get; }
    public CertificateErrorsModalViewModel CertificateErrorForm { get; }
    public event ConnectionModalRequestFocusHandler RequestFocus;
    /// <summary>
    /// Lets a certificates modal open on top of this one; the predicate returns false for every
    /// other modal type.
    /// </summary>
    public Func<IModalContract, bool>? AllowedChildrenModalPredicate { get; set; } = c => c is CertificatesModalViewModel;

    public ConnectionModalViewModel(Models.Connection connection,
                                    SharedLogging.Abstractions.INamedLoggerProvider loggerProvider,
                                    ConnectionModalFormConnectHandler connectHandler,
                                    AbortConnectionHandler abortConnectionHandler,
                                    ConnectionModalCertificateAcceptHandler validateCertificate,
                                    ITranslations translations,
                                    IMessagePublisher messagePublisher,
                                    IPopupManager popupManager)
    {
        Connection = connection;
        _connectHandler = connectHandler;
        _abortConnectionHandler = abortConnectionHandler;
        _validateCertificateHandler = validateCertificate;
        _translations = translations;

        _logger = loggerProvider.GetLogger("ConnectionModalViewModel");
        Visibility = new ConnectionModalVisibilityComponent(_logger, messagePublisher);

        Animation = new ConnectionAnimationViewModel(translations);
        StateDisplay = new ConnectionStateDisplayViewModel();
        ErrorForm = new ErrorFormViewModel(translations);
        CertificateErrorForm = new CertificateErrorsModalViewModel(popupManager);

        // Abort is enabled in every status except Connected, and Connect only while the form
        // reports its business fields valid; certificate validation has no guard.
        AbortConnectionCommand = ReactiveCommand.CreateFromTask(ExecuteAbort, _canExecuteAbort);
        ConnectCommand = ReactiveCommand.CreateFromTask(ExecuteConnect, _canExecuteConnect);
        ValidateCertificateCommand = ReactiveCommand.CreateFromTask(ExecuteValidateCertificate);
    }

    public bool ShowConnectButton
    {
        get;
        internal set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public void Open(ConnectionData connectionData, bool force)
    {
        _connectionData = connectionData;

        // Subscribing only on the closed-to-open path keeps the handler attached once; Close
        // detaches it. If Visibility.Open declines (window hidden, no force) the handler is still
        // attached while the modal stays closed, so it is detached first on the next open.
        if (!Visibility.IsConnectionModalOpen)
        {
            TraceWithConnectionData("Opening modal", SecuredConnectionData);
            UpdateStateInternal(SecuredConnectionData);
            Connection.ConnectionStateChanged -= ConnectionStateChanged;
            Connection.ConnectionStateChanged += ConnectionStateChanged;
            Visibility.Open(force);
        }
        else
        {
            // Already open: refresh the display with the new data without touching the
            // subscription or visibility.
            UpdateStateInternal(SecuredConnectionData);
        }
    }

    public async Task Close(bool withDelay)
    {
        // Nothing to do when the modal is not open; any leftover subscription is reset by the next
        // Open.
        if (!Visibility.IsConnectionModalOpen)
        {
            return;
        }

        _logger.LogDebugDump("Closing modal");

        // Detached before any delay, so state changes arriving during a delayed close no longer
        // update the modal.
        Connection.ConnectionStateChanged -= ConnectionStateChanged;

        if (withDelay)
        {
            await Visibility.CloseWithDelay();
        }
        else
        {
            Visibility.Close();
        }
    }

    private IObservable<bool> _canExecuteConnect => ErrorForm.WhenAnyValue(x => x.IsBusinessFormValid);
    private IObservable<bool> _canExecuteAbort => Connection.WhenAnyValue(x => x.Status, (cnStatus) => cnStatus is not ConnectionStatus.Connected);
    public bool IsLightDismiss => false;

    /// <summary>
    /// Ignores changes while the modal is closed and runs the update on the Avalonia UI thread,
    /// because it changes properties bound to the view.
    /// </summary>
    private async void ConnectionStateChanged(ConnectionData data)
    {
        if (!Visibility.IsConnectionModalOpen)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() => UpdateStateInternal(data));
    }

    private void UpdateStateInternal(ConnectionData data)
    {
        TraceWithConnectionData("UpdateStateInternal", data);

        // Only a change of OpenVPN state reaches the animation, so repeated updates carrying the
        // same state make no animation call.
        if (_previousOpenVpnState != data.OpenvpnState)
        {
            Animation.UpdateConnectingStatus(data.OpenvpnState);
        }

        _previousOpenVpnState = data.OpenvpnState;
        // Shows the server's name, falling back to its address when no name is set.
        StateDisplay.ServerName = data.Name ?? data.Address;

        if (ConnectionStatusActions.TryGetValue(data.Status, out var action) && action is not null)
        {
            action(data);
        }
    }

    /// <summary>
    /// Connection in progress: neutral level, animation running, both forms hidden and no connect
    /// button.
    /// </summary>
    private void ApplyConnectingState(ConnectionData connectionData)
    {
        TraceApplyState(nameof(ApplyConnectingState));
        StateDisplay.Text = _translations.ConnectionOnAccess;
        StateDisplay.Level = ConnectionStateLevel.None;
        StateDisplay.ShowSsoIndicator = false;
        Animation.StartAnimate(StateDisplay.Level, connectionData.OpenvpnState);
        HideErrorForm();
        CertificateErrorForm.IsVisible = false;
        ShowConnectButton = false;
    }

    /// <summary>
    /// Incomplete connection data: clears the status text, shows the credential form with the
    /// connect button and focuses its first empty field.
    /// </summary>
    private void ApplyNotCompleteState(ConnectionData data)
    {
        TraceApplyState(nameof(ApplyNotCompleteState));
        StateDisplay.Text = string.Empty;
        StateDisplay.Level = ConnectionStateLevel.None;
        StateDisplay.ShowSsoIndicator = false;
        ShowConnectButton = true;
        CertificateErrorForm.IsVisible = false;
        Animation.StopAnimate(StateDisplay.Level);
        InternalRequestFocus(OpenErrorForm(data));
    }

    private void ApplyConnectedState(ConnectionData data)
    {
        TraceApplyState(nameof(ApplyConnectedState));
        StateDisplay.Text = _translations.SuccessfulConnection;
        StateDisplay.Level = ConnectionStateLevel.Success;
        StateDisplay.ShowSsoIndicator = false;
        HideErrorForm();
        CertificateErrorForm.IsVisible = false;
        ShowConnectButton = false;
        Animation.StopAnimate(StateDisplay.Level);
    }

    /// <summary>
    /// Certificate problem: shows the certificate error form and fills the credential fields
    /// without showing that form, so the reconnect after acceptance reuses the login and stored
    /// password.
    /// </summary>
    private void ApplyCertificateErrorState(ConnectionData data)
    {
        TraceApplyState(nameof(ApplyCertificateErrorState));
        StateDisplay.Text = _translations.WaitingConnection;
        StateDisplay.Level = ConnectionStateLevel.Warning;
        StateDisplay.ShowSsoIndicator = false;
        HideErrorForm();
        CertificateErrorForm.IsVisible = true;
        CertificateErrorForm.ConnectionData = data;
        // A null chain is replaced by an empty list, so the form always receives a collection.
        CertificateErrorForm.CertificateErrorChain = new(data.CertificateErrorChain ?? new List<SSLVPNCommon.Utils.Certificate.CertificateDetails>());
        CertificateErrorForm.ErrorsList = data.CertificateErrors;
        ShowConnectButton = true;
        Animation.StopAnimate(StateDisplay.Level);
        FillFormWithConnectionFields(data);
    }

    private void ApplyErrorState(ConnectionData data)
    {
        TraceApplyState(nameof(ApplyErrorState));
        // Example: with AuthenticationFailed the text is FailedConnection, then '.', then '
        // AuthenticationFailed. VerifyCredentials.'; an unmapped or null error code leaves just
        // FailedConnection followed by '.'.
        StateDisplay.Text = _translations.FailedConnection + '.' + BuildErrorDetails(data.ErrorCode, data.ErrorMessage);
        // A reused TOTP code is shown at neutral level rather than as an error.
        StateDisplay.Level = data.ErrorCode is SSLVPNCommon.Extensions.Exceptions.Error.BrivavikTotpAlreadyUsed ? ConnectionStateLevel.None : ConnectionStateLevel.Error;
        StateDisplay.ShowSsoIndicator = false;
        ShowConnectButton = true;
        CertificateErrorForm.IsVisible = false;
        Animation.StopAnimate(StateDisplay.Level);
        InternalRequestFocus(OpenErrorForm(data));
    }

    private void ApplyTotpNeededState(ConnectionData data)
    {
        TraceApplyState(nameof(ApplyTotpNeededState));

        // With an expiration value, the text starts with KeysAboutToExpire, a space, the value and
        // '.', then a line break before the OTP prompt; otherwise only the prompt is shown.
        string keysAboutToExpire = string.IsNullOrEmpty(data.KeyExpiration)
            ? ""
            : _translations.KeysAboutToExpire + " " + data.KeyExpiration + ".\n";

        StateDisplay.Text = keysAboutToExpire + _translations.OtpCodeValidation;
        StateDisplay.Level = ConnectionStateLevel.Error;
        StateDisplay.ShowSsoIndicator = false;
        ShowConnectButton = true;
        CertificateErrorForm.IsVisible = false;
        Animation.StopAnimate(StateDisplay.Level);
        InternalRequestFocus(OpenErrorForm(data));
    }

    private void ApplyTotpNeededAfterConfigurationUpdateState(ConnectionData data)
    {
        TraceApplyState(nameof(ApplyTotpNeededAfterConfigurationUpdateState));
        StateDisplay.Text = ' ' + _translations.OtpAlreadyUsed + '.';
        StateDisplay.ShowSsoIndicator = false;
        StateDisplay.Level = ConnectionStateLevel.None;
        ShowConnectButton = true;
        CertificateErrorForm.IsVisible = false;
        Animation.StopAnimate(StateDisplay.Level);
        InternalRequestFocus(OpenErrorForm(data));
    }

    /// <summary>
    /// Disconnecting: plays the animation backwards instead of stopping it and hides both forms and
    /// the connect button.
    /// </summary>
    private void ApplyDisconnectingState(ConnectionData c)
    {
        TraceApplyState(nameof(ApplyDisconnectingState));
        StateDisplay.Text = _translations.AbortingConnection;
        StateDisplay.ShowSsoIndicator = false;
        StateDisplay.Level = ConnectionStateLevel.None;
        ShowConnectButton = false;
        HideErrorForm();
        CertificateErrorForm.IsVisible = false;
        Animation.Reverse();
    }

    /// <summary>
    /// Waiting for the browser callback: shows the SSO indicator and stops the animation, with the
    /// same text as the connecting state.
    /// </summary>
    private void ApplyWaitForCallbackState(ConnectionData c)
    {
        TraceApplyState(nameof(ApplyWaitForCallbackState));
        StateDisplay.Text = _translations.ConnectionOnAccess;
        StateDisplay.ShowSsoIndicator = true;
        StateDisplay.Level = ConnectionStateLevel.None;
        Animation.StopAnimate(StateDisplay.Level);
        ShowConnectButton = false;
        HideErrorForm();
        CertificateErrorForm.IsVisible = false;
    }

    /// <summary>
    /// Used for Disconnected and DisconnectedByUser; only stops the animation at whatever level the
    /// previous state left, keeping text, forms and button as they were.
    /// </summary>
    private void ApplyDisconnectedState(ConnectionData c)
    {
        TraceApplyState(nameof(ApplyDisconnectedState));
        Animation.StopAnimate(StateDisplay.Level);
    }

    private void TraceApplyState(string stateHandler) => _logger.LogDebugDump("Apply State", "state", stateHandler);

    /// <summary>
    /// Copies the data into the form; the address is only overwritten for BrivavikDirect
    /// connections, and the visible password is always cleared while the real one is kept in
    /// _currentConnectionPasswordStore.
    /// </summary>
    private void FillFormWithConnectionFields(ConnectionData data)
    {
        ErrorForm.IsBrivavikDirectOnly = data.Type is SSLVPNCommon.Models.Vpn.ConnectionType.BrivavikDirect;
        if (ErrorForm.IsBrivavikDirectOnly)
            ErrorForm.FormAddress = data.Address;
        ErrorForm.FormLogin = data.Login;
        ErrorForm.FormPassword = string.Empty;
        _currentConnectionPasswordStore = data.Password;
        ErrorForm.FormOtpPassword = data.OtpCode ?? string.Empty;
        ErrorForm.FormOtp = data.IsOtpEnabled;
    }

    /// <summary>
    /// Returns the field to focus, or an empty string when all are filled. The PropertyChanged
    /// subscription is made once, however often the form opens; HideErrorForm removes it.
    /// </summary>
    private string OpenErrorForm(ConnectionData data)
    {
        FillFormWithConnectionFields(data);
        ErrorForm.DisplayPasswordField = EntryViewModelHelper.DisplayPasswordFieldPolicy(data, _currentConnectionPasswordStore);
        ErrorForm.Show();
        ErrorForm.PropertyChanged -= ErrorFormPropertyChanged;
        ErrorForm.PropertyChanged += ErrorFormPropertyChanged;
        return GetFirstEmptyField(data.Type);
    }

    private void HideErrorForm()
    {
        ErrorForm.Hide();
        ErrorForm.PropertyChanged -= ErrorFormPropertyChanged;
    }

    /// <summary>
    /// Only a switch of FormOtp to true moves focus to the OTP code field; switching it off, or a
    /// change to any other property, does nothing.
    /// </summary>
    private void ErrorFormPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ErrorForm.FormOtp))
        {
            return;
        }

        if (ErrorForm.FormOtp)
        {
            InternalRequestFocus(nameof(ErrorForm.FormOtpPassword));
        }
    }

    /// <summary>
    /// Checked in the order address, login, password, OTP code; example: a BrivavikDirect
    /// connection with address and login filled, no stored password and an empty password field
    /// returns FormPassword.
    /// </summary>
    private string GetFirstEmptyField(SSLVPNCommon.Models.Vpn.ConnectionType connectionType)
    {
        // The address is only required for BrivavikDirect connections.
        if (string.IsNullOrEmpty(ErrorForm.FormAddress) && connectionType == SSLVPNCommon.Models.Vpn.ConnectionType.BrivavikDirect)
        {
            return nameof(ErrorForm.FormAddress);
        }

        if (string.IsNullOrEmpty(ErrorForm.FormLogin))
        {
            return nameof(ErrorForm.FormLogin);
        }

        if (string.IsNullOrEmpty(ErrorForm.FormPassword) && string.IsNullOrEmpty(_currentConnectionPasswordStore)) // The password might be blank, but already given
        {
            return nameof(ErrorForm.FormPassword);
        }

        // The OTP code is only required when OTP is enabled on the form.
        if (string.IsNullOrEmpty(ErrorForm.FormOtpPassword) && ErrorForm.FormOtp)
        {
            return nameof(ErrorForm.FormOtpPassword);
        }

        return string.Empty;
    }

    /// <summary>
    /// An empty name, as GetFirstEmptyField returns when everything is filled, raises no focus
    /// request.
    /// </summary>
    private void InternalRequestFocus(string fieldName)
    {
        if (string.IsNullOrEmpty(fieldName))
        {
            return;
        }

        _logger.LogDebugDump("Requesting visual focus", "Field", fieldName);
        RequestFocus?.Invoke(fieldName);
    }

    /// <summary>
    /// Each mapped detail starts with a space so it reads after the '.' that ApplyErrorState adds;
    /// errorMessage is only used for the hostcheck failure, after a blank line, and any other code,
    /// null included, yields an empty string.
    /// </summary>
    private string BuildErrorDetails(SSLVPNCommon.Extensions.Exceptions.Error? connectionError, string errorMessage) => connectionError switch
    {
        SSLVPNCommon.Extensions.Exceptions.Error.OpenVpnConnected => ' ' + _translations.ClientErrorUnknownError,
        SSLVPNCommon.Extensions.Exceptions.Error.BrivavikAuthenticationFailed or SSLVPNCommon.Extensions.Exceptions.Error.OpenVpnAuthenticationFailed => $" {_translations.AuthenticationFailed}. {_translations.VerifyCredentials}.",
        SSLVPNCommon.Extensions.Exceptions.Error.BrivavikTotpAlreadyUsed => " " + _translations.OtpAlreadyUsed + '.',
        SSLVPNCommon.Extensions.Exceptions.Error.BrivavikHostcheckVerificationFailed => " " + _translations.HostcheckVerificationFailed + ".\n\n" + errorMessage,
        SSLVPNCommon.Extensions.Exceptions.Error.InvalidOpenVpnFilePath or SSLVPNCommon.Extensions.Exceptions.Error.MissingResultFile or SSLVPNCommon.Extensions.Exceptions.Error.MissingRuntime => ' ' + _translations.FileNotFound + '.',
        SSLVPNCommon.Extensions.Exceptions.Error.OpenVpnConfigFileContainsUnsecureScripts => ' ' + _translations.ForbiddenOption + '.',
        SSLVPNCommon.Extensions.Exceptions.Error.OpenVpnConnectionTimeout => ' ' + _translations.OpenVpnConnectionTimeout + '.',
        SSLVPNCommon.Extensions.Exceptions.Error.OpenVpnStartFailed => ' ' + _translations.OpenVpnStartFailed + '.',
        SSLVPNCommon.Extensions.Exceptions.Error.OpenVpnNoMoreAvailableNetworkTapAdapter => ' ' + _translations.OpenVpnNoMoreAvailableNetworkTapAdapter + '.',
        SSLVPNCommon.Extensions.Exceptions.Error.BrivavikBadConfig => ' ' + _translations.BrivavikCannotDownloadConfigurationBadParameters + '.',
        SSLVPNCommon.Extensions.Exceptions.Error.ConnectionTimedOut => ' ' + _translations.ClientErrorHttpClientRequestTimeout + '.',
        _ => string.Empty
    };

    /// <summary>
    /// Hides the form and returns the abort handler's task for the command to await.
    /// </summary>
    private Task ExecuteAbort()
    {
        HideErrorForm();
        return _abortConnectionHandler();
    }

    /// <summary>
    /// Builds the connect request from the form, using the stored password when the password field
    /// is blank and passing the OTP code as entered.
    /// </summary>
    private Task ExecuteConnect()
    {
        HideErrorForm();
        var data = new ConnectionFormDataBag
            {
                FormAddress = ErrorForm.FormAddress ?? string.Empty,
                FormLogin = ErrorForm.FormLogin ?? string.Empty,
                FormPassword = string.IsNullOrEmpty(ErrorForm.FormPassword) ? _currentConnectionPasswordStore : ErrorForm.FormPassword,
                FormOtpChecked = ErrorForm.FormOtp,
                FormOtpPassword = ErrorForm.FormOtpPassword,
                ConnectionData = SecuredConnectionData
            };

        // The finally block runs once the handler returns its task, not when the task completes,
        // so the stored password is cleared right after being handed over; a later connect with a
        // blank field then passes a null password unless the form is filled again.
        try
        {
            return _connectHandler(data);
        }
        finally
        {
            _currentConnectionPasswordStore = null;
        }
    }

    /// <summary>
    /// Gets the hash from the accept callback carried by the certificate form's data (null when
    /// there is none), reports it, records it on the connection data, then reconnects with the
    /// values filled during the certificate error state.
    /// </summary>
    private async Task ExecuteValidateCertificate()
    {
        HideErrorForm();
        var acceptedCertHash = CertificateErrorForm.ConnectionData?.AcceptCertificateHandler?.Invoke();
        await _validateCertificateHandler(acceptedCertHash);
        SecuredConnectionData.CertHash = acceptedCertHash;
        await ExecuteConnect();
    }

    /// <summary>
    /// Debug trace of the data's identifying fields and status; the password and OTP code are not
    /// included.
    /// </summary>
    private void TraceWithConnectionData(string message, ConnectionData data) => _logger.LogDebugDump(message,
        "Connection type", data.Type,
        "Status", data.Status,
        "Vpn status", data.OpenvpnState,
        "Name", data.Name,
        "Address", data.Address,
        "Error", data.ErrorCode,
        "Login", data.Login,
        "Otp enabled", data.IsOtpEnabled);
}
