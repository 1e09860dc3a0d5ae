/*
 * Holds the typed password and, on validation, awaits the supplied loader with it. Any exception
 * the loader throws is caught and shown as the incorrect-password message. Nothing here clears
 * that message after a later successful attempt.
 */
using System.Reactive;
using System.Windows.Input;
using ModuleApi;
using ReactiveUI;
using SharedUi;
using SSLVPNFrontend.Lang;

namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// Asks for the password of a protected address book; a wrong password keeps the modal open with
/// a message.
/// </summary>
public sealed class AskPasswordModalViewModel : ViewModelBase, IModalContract
{
    private string _password = string.Empty;
    private string? _errorMessage;

    public AskPasswordModalViewModel(ITranslations translations, ICommand cancelCommand, Func<string, Task> getAddressBookFunc)
    {
        Translations = translations;
        CancelCommand = cancelCommand;
        ValidateCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                // The password goes to the loader exactly as typed, even when empty; unlike the
                // import/export modal, there is no empty-to-null conversion.
                await getAddressBookFunc(Password);
            }
            catch (Exception)
            {
                // Every failure, whatever its cause, produces this same message.
                ErrorMessage = translations.PasswordIncorrect;
            }
        });
    }

    public ITranslations Translations { get; }

    public ICommand CancelCommand { get; }

    public ReactiveCommand<Unit, Unit> ValidateCommand { get; }

    public string Password
    {
        get => _password;
        set => this.RaiseAndSetIfChanged(ref _password, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
    }

    public bool IsLightDismiss => false;

    public Func<IModalContract, bool>? AllowedChildrenModalPredicate { get; set; }
}
