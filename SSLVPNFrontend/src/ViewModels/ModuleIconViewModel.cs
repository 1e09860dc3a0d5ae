/*
 * Maps each connection state change to the module's icon state through the ConnectionStateChanged
 * subscription. The checks run in order, so connecting or disconnecting wins over connected.
 */
using ReactiveUI;
using SSLVPNFrontend.Models;

namespace SSLVPNFrontend.ViewModels;

public class ModuleIconViewModel : ReactiveObject
{
    private ModuleIconState _state;

    public ModuleIconViewModel(Connection connection)
    {
        connection.ConnectionStateChanged += ConnectionPropertyChanged;
    }
    public ModuleIconState State
    {
        get => _state;
        set => this.RaiseAndSetIfChanged(ref _state, value);
    }

    private void ConnectionPropertyChanged(ConnectionData connectionData)
    {
        if (connectionData.IsConnecting || connectionData.IsDisconnecting)
        {
            State = ModuleIconState.Processing;
            return;
        }

        if (connectionData.IsConnected || connectionData.IsTotpNeeded)
        {
            State = ModuleIconState.Valid;
            return;
        }

        // Anything not busy, not connected, not waiting for TOTP and not NotComplete counts as an
        // error; a NotComplete state leaves State unchanged.
        if (!connectionData.IsNotComplete)
        {
            State = ModuleIconState.Error;
            return;
        }
    }
}
