using System.Reactive;
using ModuleApi;
using ReactiveUI;
using SharedUi;
using SSLVPNFrontend.Lang;

namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// Asks for the password of a .book file: the one that protects the file to import, or the one
/// that will protect the exported file (empty for none). A click outside closes it.
/// </summary>
public sealed class AskPasswordForImportExportModalViewModel : ViewModelBase, IModalContract
{
    private string _password = string.Empty;

    public AskPasswordForImportExportModalViewModel(ITranslations translations, Func<string?, Task> coreFunc)
    {
        Translations = translations;
        ValidateCommand = ReactiveCommand.CreateFromTask(() => coreFunc(Password is "" ? null : Password));
    }

    public ITranslations Translations { get; }

    public bool IsImport { get; init; }

    public ReactiveCommand<Unit, Unit> ValidateCommand { get; }

    public string Password
    {
        get => _password;
        set => this.RaiseAndSetIfChanged(ref _password, value);
    }

    public bool IsLightDismiss => true;

    public Func<IModalContract, bool>? AllowedChildrenModalPredicate { get; set; }
}
