/*
 * Drives the direct connection page. ConnectCommand is enabled only while the form is valid, and
 * it picks one of three Connection calls: an .ovpn file, gateway single sign-on, or the gateway
 * with a password and optional OTP. Modal events from the shared Connection are kept only for
 * manual-source connections and are posted to the UI thread to show or close this page's modal.
 * That modal reconnects through ConnectFromModalForm and writes any accepted certificate hash into
 * the form.
 */
using System.Reactive;
using Avalonia.Threading;
using ModuleApi;
using ModuleApi.Messaging;
using ReactiveUI;
using SharedUi;
using SharedUi.Utils.Helpers;
using SSLVPNCommon.ApiServices.Sessions;
using SSLVPNCommon.Configuration;
using SSLVPNCommon.Models.Session;
using SSLVPNCommon.Models.Vpn;
using SharedLogging.Abstractions;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Messages;
using SSLVPNFrontend.Models;
using SSLVPNFrontend.ViewModels.ConnectionModal;

namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// The direct connection page: a gateway typed in by hand (with a password, or through the
/// browser's single sign-on, whose session cookie is kept until it expires) or an .ovpn file.
/// </summary>
public sealed class SslVpnManualModeViewModel : ViewModelBase
{
    private readonly Connection _connection;
    private readonly ISessionApiService _sessionApiService;
    private readonly CookieManager _cookieManager;
    private SafeSessionCookie? _sessionCookie;

    public SslVpnManualModeViewModel(ITranslations translations, Connection connection, ISessionApiService sessionApiService,
        CookieManager cookieManager, IMessageSubscriber messageSubscriber, FilePickerProvider filePickerProvider,
        INamedLoggerProvider loggerProvider, IMessagePublisher messagePublisher, IPopupManager popupManager)
    {
        Translations = translations;
        _connection = connection;
        _sessionApiService = sessionApiService;
        _cookieManager = cookieManager;
        // Connection mode has no entry names to compare, hence the empty set. The initializer
        // changes Port from empty to "443", which triggers the form's first validity evaluation.
        FormEntry = new ConnectionDataFormViewModel(FormMode.Connection, [], translations, filePickerProvider, Configuration.MaxImportFileSize)
        {
            Port = "443"
        };
        // The command can run only while the form reports valid, and this is re-evaluated each
        // time IsBusinessFormValid changes.
        ConnectCommand = ReactiveCommand.CreateFromTask(ExecuteConnect, this.WhenAnyValue(x => x.FormEntry.IsBusinessFormValid));
        // Unlike InitializeManualSessionCookie, this path sets the cookie without registering it
        // with the cookie manager.
        messageSubscriber.Subscribe<UpdateManualModeSessionCookieMessage>(message => SessionCookie = message.SessionCookie);

        // The connection modal of the connections started here; the address book page shows the
        // one of its entries.
        ConnectionModalViewModel = new ConnectionModalViewModel(connection, loggerProvider, ConnectFromModalForm, connection.Abort,
            hash => { FormEntry.CertHash = hash!; return Task.CompletedTask; }, translations, messagePublisher, popupManager);
        connection.ShowConnectionModalHandler += (data, force) =>
        {
            if (data.Source != ConnectionSource.Manual) return;
            // Posting lets the event come from any thread. The popup is shown first, and then Open
            // fills it with the connection data and the force flag.
            Dispatcher.UIThread.Post(() =>
            {
                popupManager.Show(ConnectionModalViewModel);
                ConnectionModalViewModel.Open(data, force);
            });
        };
        connection.CloseConnectionModalHandler += (data, withDelay) =>
        {
            if (data.Source != ConnectionSource.Manual) return;
            Dispatcher.UIThread.Post(async () =>
            {
                // The close, including its optional delay, is awaited before the popup is removed.
                await ConnectionModalViewModel.Close(withDelay);
                popupManager.Remove();
            });
        };
    }

    public ConnectionModalViewModel ConnectionModalViewModel { get; }

    public ITranslations Translations { get; }

    public ConnectionDataFormViewModel FormEntry { get; }

    public ReactiveCommand<Unit, Unit> ConnectCommand { get; }

    public SafeSessionCookie? SessionCookie
    {
        get => _sessionCookie;
        private set => this.RaiseAndSetIfChanged(ref _sessionCookie, value);
    }

    public async Task InitializeManualSessionCookie()
    {
        // A null answer leaves SessionCookie null, and nothing is monitored.
        SessionCookie = await _sessionApiService.GetManualSessionCookie();
        if (SessionCookie is { } cookie)
        {
            // Passes null as the first argument, along with a callback that clears SessionCookie
            // when the manager invokes it.
            _cookieManager.MonitorSessionCookie(null, cookie, () => SessionCookie = null);
        }
    }

    /// <summary>Connects again with what the modal's form asked for.</summary>
    private Task ConnectFromModalForm(ConnectionFormDataBag formData)
    {
        var data = formData.ConnectionData;
        // Chooses the call by the stored connection's type, not by the page form. OpenVPN reuses
        // the stored file path with the modal's credentials, and SSO reuses the stored address,
        // port, login and hash. Any other type takes its address, login, password and OTP from the
        // modal, but its port and hash from the stored data. An unchecked OTP box passes null as
        // the OTP.
        return data.Type switch
        {
            ConnectionType.Openvpn => _connection.ManualOpenVpnFileConnect(data.OvpnFilePath, formData.FormLogin,
                formData.FormPassword ?? string.Empty, formData.FormOtpChecked ? formData.FormOtpPassword ?? string.Empty : null!),
            ConnectionType.BrivavikSso => _connection.ManualBrivavikSsoConnect(data.Address, data.Port, data.Login, data.CertHash!, null),
            _ => _connection.BrivavikManualConnect(new BrivavikManualConnectionParams
            {
                Address = formData.FormAddress,
                Port = data.Port,
                User = formData.FormLogin,
                Password = formData.FormPassword,
                IsOtpEnabled = formData.FormOtpChecked,
                Otp = formData.FormOtpPassword,
                CertHash = data.CertHash
            })
        };
    }

    private Task ExecuteConnect()
    {
        var form = FormEntry;
        // Anything that is not a gateway connection goes through the .ovpn file; an unchecked OTP
        // box again passes null.
        if (!form.IsBrivavikConnection)
        {
            return _connection.ManualOpenVpnFileConnect(form.OvpnFile!.FileLocalPath, form.UserOvpn, form.PasswordOvpn,
                form.UseOtp ? form.OtpPassword : null!);
        }
        // ushort.Parse accepts only whole numbers from 0 to 65535: "443" gives 443, while "70000"
        // throws. This method runs only through ConnectCommand, which is enabled only while the
        // form is valid.
        var port = ushort.Parse(form.Port);
        return form.UseSso
            ? _connection.ManualBrivavikSsoConnect(form.Address, port, form.User, form.CertHash, null)
            : _connection.BrivavikManualConnect(new BrivavikManualConnectionParams
            {
                Address = form.Address,
                Port = port,
                User = form.User,
                Password = form.Password,
                IsOtpEnabled = form.UseOtp,
                Otp = form.OtpPassword,
                CertHash = form.CertHash
            });
    }
}
