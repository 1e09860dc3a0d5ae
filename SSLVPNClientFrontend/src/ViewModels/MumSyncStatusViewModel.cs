using ReactiveUI;
using SharedUi;

namespace SSLVPNClientFrontend.ViewModels;

/// <summary>
/// The "last sync" indicator of the status bar, fed by MumSyncStatusMessage.
/// </summary>
internal sealed class MumSyncStatusViewModel : ViewModelBase
{
    private EMumSyncStatus _status = EMumSyncStatus.NoSync;
    private string _text = string.Empty;

    public EMumSyncStatus Status
    {
        get => _status;
        set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    public string Text
    {
        get => _text;
        set => this.RaiseAndSetIfChanged(ref _text, value);
    }
}
