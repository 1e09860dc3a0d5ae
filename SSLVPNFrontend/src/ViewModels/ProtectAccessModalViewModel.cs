/*
 * Validates the protection form before calling the supplied encrypt function with the password to
 * apply. The checks run in order, and the first failure only sets ErrorMessage. First, when the
 * book is encrypted, the old password must match the one given at construction. Then, when
 * protection stays on, the new password and its confirmation must match.
 */
using System.Reactive;
using System.Windows.Input;
using ModuleApi;
using ReactiveUI;
using SharedUi;
using SSLVPNFrontend.Lang;

namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// Protects the address book with a password, changes it, or removes the protection (an empty
/// password). A protected book's current password must be given first.
/// </summary>
public sealed class ProtectAccessModalViewModel : ViewModelBase, IModalContract
{
    private readonly string? _currentPassword;
    private bool _isEncryptionActivated;
    private string _oldPassword = string.Empty;
    private string _newPassword = string.Empty;
    private string _newPasswordConfirmation = string.Empty;
    private string? _errorMessage;

    public ProtectAccessModalViewModel(ITranslations translations, string? currentPassword, Func<string, Task> encryptFunc,
        ICommand closeCommand)
    {
        Translations = translations;
        _currentPassword = currentPassword;
        CloseCommand = closeCommand;
        ProtectCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // Uses ordinal string equality, so case and spaces count. An unencrypted book skips
            // this check, whatever was typed.
            if (IsAddressBookEncrypted && OldPassword != _currentPassword)
            {
                ErrorMessage = translations.BadOldPassword;
            }
            else if (IsEncryptionActivated && NewPassword != NewPasswordConfirmation)
            {
                ErrorMessage = translations.DifferentPasswords;
            }
            else
            {
                // With protection off, this sends an empty string. With protection on, an empty
                // new password and an empty confirmation also match, so an empty string is sent in
                // that case too. ErrorMessage is left as it was.
                await encryptFunc(IsEncryptionActivated ? NewPassword : string.Empty);
            }
        });
    }

    public ITranslations Translations { get; }

    public ICommand CloseCommand { get; }

    public ReactiveCommand<Unit, Unit> ProtectCommand { get; }

    public bool IsAddressBookEncrypted { get; init; }

    public bool IsEncryptionActivated
    {
        get => _isEncryptionActivated;
        set => this.RaiseAndSetIfChanged(ref _isEncryptionActivated, value);
    }

    public string OldPassword
    {
        get => _oldPassword;
        set => this.RaiseAndSetIfChanged(ref _oldPassword, value);
    }

    public string NewPassword
    {
        get => _newPassword;
        set => this.RaiseAndSetIfChanged(ref _newPassword, value);
    }

    public string NewPasswordConfirmation
    {
        get => _newPasswordConfirmation;
        set => this.RaiseAndSetIfChanged(ref _newPasswordConfirmation, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
    }

    /// <summary>Clears any message left from an earlier opening.</summary>
    public ProtectAccessModalViewModel EvaluateInitialState()
    {
        // Only the message is reset; the toggle and the typed passwords keep their earlier values.
        ErrorMessage = null;
        return this;
    }

    public bool IsLightDismiss => false;

    public Func<IModalContract, bool>? AllowedChildrenModalPredicate { get; set; }
}
