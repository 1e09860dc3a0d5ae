/*
 * Backs the entry and connection form. The mode chosen at construction picks the validation rule
 * set, whose rules are registered once. From then on, every property change re-evaluates
 * IsBusinessFormValid with the gateway or OpenVPN checks, according to IsBrivavikConnection. The
 * .ovpn picker command stores the chosen file's local path and size and shows its file name.
 */
using System.ComponentModel;
using Avalonia.Platform.Storage;
using ReactiveUI;
using SharedUi.Utils.Helpers;
using SSLVPNFrontend.Lang;

namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// The form that creates or edits an entry (FormMode.AddressBookEntry, with a unique name) or
/// connects without one (FormMode.Connection). IsBusinessFormValid follows the rules of the kind
/// of connection being edited and is recomputed on every change.
/// </summary>
public sealed class ConnectionDataFormViewModel : EntryViewModelBase
{
    private readonly IFormValidationRulesSet _rules;
    private string _port = string.Empty;
    private bool _useOtp;
    private bool _isBusinessFormValid;

    internal ConnectionDataFormViewModel(FormMode mode, HashSet<string> existingEntriesNames, ITranslations translations,
        FilePickerProvider filePickerProvider, long maxImportedFileSize)
    {
        FilePickerProvider = filePickerProvider;
        SelectOvpnFileCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            var file = await filePickerProvider().OpenFilePickerAsync(translations.SelectOpenVpnFile, translations.OpenVPN, ["*.ovpn"]);
            // A cancelled picker (null) or a file with no local path leaves the previous choice
            // untouched.
            if (file?.TryGetLocalPath() is { } path)
            {
                OvpnFile = new StorageFileDecorator { FileLocalPath = path, FileSize = new FileInfo(path).Length };
                OpenVpnFileNameDisplay = Path.GetFileName(path);
            }
        });
        // Only AddressBookEntry mode receives the existing names, so only that mode can reject a
        // duplicate; both modes get the size limit for imported files.
        _rules = mode == FormMode.AddressBookEntry
            ? new EntryEditionValidationRulesSet(this, translations, existingEntriesNames, maxImportedFileSize)
            : new ConnectionValidationRulesSet(this, translations, maxImportedFileSize);
        _rules.AddValidationRules();
        // IsBusinessFormValid stays false until the first property change. An object initializer
        // such as Port = "443" runs after this constructor and triggers that first evaluation.
        PropertyChanged += OnPropertyChanged;
    }

    internal FilePickerProvider FilePickerProvider { get; }

    /// <summary>Picks the .ovpn file of an OpenVPN entry.</summary>
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SelectOvpnFileCommand { get; }

    public override string Port
    {
        get => _port;
        set => this.RaiseAndSetIfChanged(ref _port, value);
    }

    public override bool UseOtp
    {
        get => _useOtp;
        set => this.RaiseAndSetIfChanged(ref _useOtp, value);
    }

    public bool IsBusinessFormValid
    {
        get => _isBusinessFormValid;
        private set => this.RaiseAndSetIfChanged(ref _isBusinessFormValid, value);
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Skips the change notification this handler itself raises, so setting the result does not
        // run the rules a second time.
        if (e.PropertyName != nameof(IsBusinessFormValid))
        {
            IsBusinessFormValid = IsBrivavikConnection ? _rules.ValidateBrivavikForm() : _rules.ValidateOvpnForm();
        }
    }
}
