/*
 * Holds the password-storing choice and two status texts for the form, each raising change
 * notifications. It also holds PasswordBackup, the previously saved password that typed input is
 * compared against, which raises none.
 */
using ReactiveUI;
using SharedUi;

namespace SSLVPNFrontend.ViewModels;

public class EntryPasswordHandlerViewModel : ViewModelBase
{
    private bool _doStorePassword = true;
    private string? _passwordState;
    private string? _passwordStateInfo;

    internal string? PasswordBackup { get; set; }

    public bool DoStorePassword
    {
        get => _doStorePassword;
        set => this.RaiseAndSetIfChanged(ref _doStorePassword, value);
    }

    public string? PasswordState
    {
        get => _passwordState;
        set => this.RaiseAndSetIfChanged(ref _passwordState, value);
    }

    public string? PasswordStateInfo
    {
        get => _passwordStateInfo;
        set => this.RaiseAndSetIfChanged(ref _passwordStateInfo, value);
    }
}
