/*
 * Holds the status text, severity level, server name and SSO flag shown by the connection modal,
 * raising change notifications only when a value actually differs.
 */
using ReactiveUI;
using SharedUi;

namespace SSLVPNFrontend.ViewModels.ConnectionModal;

public class ConnectionStateDisplayViewModel : ViewModelBase
{
    public ConnectionStateLevel Level
    {
        get;
        internal set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string Text
    {
        get;
        internal set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    /// <summary>
    /// The only setter here that code outside the assembly can use.
    /// </summary>
    public string ServerName
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    public bool ShowSsoIndicator
    {
        get;
        internal set => this.RaiseAndSetIfChanged(ref field, value);
    }
}
