/*
 * Drives a modal form that creates, edits or shows one address book entry. The constructor builds
 * the form view model with the names of the other entries and wires the cancel and save commands.
 * Save is enabled only while the form's IsBusinessFormValid is true. A subclass supplies the edit
 * mode and the BRIVAVIK flag, and OpenCreate, OpenUpdate or OpenView must be called to reset or
 * fill the form before it is shown. On save, if the entry is set to auto-mount and another entry
 * already does, a confirmation alert comes first; then the form becomes a model and goes to the
 * manager with the address book password. Success clears the password and closes the modal, and
 * failure sets ApiErrorMessage.
 */
using System.ComponentModel;
using System.Reactive.Linq;
using System.Windows.Input;
using ModuleApi;
using ReactiveUI;
using SharedUi;
using SharedUi.Utils.Helpers;
using SSLVPNCommon.Configuration;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Utils;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Models;
using SSLVPNFrontend.Utils.Controls;

namespace SSLVPNFrontend.ViewModels;

public abstract partial class EntryEditorModalViewModel : ViewModelBase, IModalContract
{
    /// <summary>
    /// Id given to the automount alert so that AllowedChildrenModalPredicate lets that alert open
    /// above this modal.
    /// </summary>
    private const string _automountWarnModalId = "automountwarn";
    private string? _apiErrorMessage;
    private readonly EntryCardViewmodel? _selectedEntry;
    private readonly AddressBookManager _addressBookManager;
    private readonly FilePickerProvider _filePickerProvider;
    private readonly ITranslations _translations;
    private readonly IPopupManager _popupManager;

    /// <summary>
    /// Passed to every add or update call; it is set to null on cancel and after a successful save,
    /// so any later save from this instance passes null.
    /// </summary>
    private string? _addressBookPassword;

    public abstract bool IsCreatingBrivavikEntry { get; set; }
    public abstract EntryEditMode EditMode { get; }
    public ICommand CancelEntryEditionCommand { get; }
    public ICommand SaveEntryCommand { get; }

    public ConnectionDataFormViewModel FormEntry { get; }

    public bool IsLightDismiss => true;

    /// <summary>
    /// Matches only an AlertModalViewModel whose Id is the automount warning id, so that warning is
    /// the one child modal this predicate accepts.
    /// </summary>
    public Func<IModalContract, bool> AllowedChildrenModalPredicate { get; set; } = (c) => c is AlertModalViewModel { Id: _automountWarnModalId };

    protected EntryEditorModalViewModel(EntryCardViewmodel? selectedEntry, string? addressBookPassword, AddressBookManager addressBookManager, FilePickerProvider filePickerProvider, ITranslations translations, IPopupManager popupManager)
    {
        _selectedEntry = selectedEntry;
        _addressBookPassword = addressBookPassword;
        _addressBookManager = addressBookManager;
        _filePickerProvider = filePickerProvider;
        _translations = translations;
        _popupManager = popupManager;

        // The name set is built once here, so entries added to the manager afterwards are not in
        // it.
        FormEntry = new(FormMode.AddressBookEntry, GetOtherEntriesNames(), _translations, _filePickerProvider, Configuration.MaxImportFileSize);
        CancelEntryEditionCommand = ReactiveCommand.Create(ExecuteClearDataAndCloseModal);
        // canExecute follows IsBusinessFormValid, so the save command is disabled while the form
        // is invalid.
        SaveEntryCommand = ReactiveCommand.CreateFromTask(ExecuteCreateOrUpdateEntry, canExecute: CanExecuteSaveEntry);

        // Keeps the form's BRIVAVIK flag in step with IsCreatingBrivavikEntry whenever a subclass changes
        // it.
        PropertyChanged += EntryEditorModalViewModelPropertyChanged;

        // Recomputes the password labels whenever the user toggles whether the password is stored.
        FormEntry.PasswordHandler.PropertyChanged += PasswordHandlerPropertyChanged;
    }

    /// <summary>
    /// The selected entry is matched by Id and left out, so its own name is not in the set; for
    /// example, with entries 1 "A" and 2 "B" and entry 1 selected, the set is {"B"}. Duplicate
    /// names collapse into one element.
    /// </summary>
    private HashSet<string> GetOtherEntriesNames()
    {
        if (_selectedEntry is not null)
        {
            return _addressBookManager.Entries
                .Where(e => e.Id != _selectedEntry.Id)
                .Select(e => e.Name)
                .ToHashSet();
        }

        return _addressBookManager.Entries
            .Select(e => e.Name)
            .ToHashSet();
    }

    public string? ApiErrorMessage
    {
        get => _apiErrorMessage;
        // An empty string is stored as null, so bindings only need to test for null.
        set => this.RaiseAndSetIfChanged(ref _apiErrorMessage, string.IsNullOrEmpty(value) ? null : value);
    }

    public EntryEditorModalViewModel OpenCreate()
    {
        // Only the create path clears an earlier error; OpenUpdate and OpenView leave
        // ApiErrorMessage as it is.
        ApiErrorMessage = null;
        ResetFormEntry();

        return this;
    }

    public EntryEditorModalViewModel OpenUpdate()
    {
        if (_selectedEntry is null)
        {
            throw new InvalidOperationException("Selected entry cannot be null in update mode");
        }

        FillFormEntry(_selectedEntry);

        return this;
    }

    public EntryEditorModalViewModel OpenView()
    {
        if (_selectedEntry is null)
        {
            throw new InvalidOperationException("Selected entry cannot be null in view mode");
        }

        FillFormEntry(_selectedEntry);

        return this;
    }

    private IObservable<bool> CanExecuteSaveEntry => this.WhenAnyValue(x => x.FormEntry.IsBusinessFormValid);

    /// <summary>
    /// Shared by the cancel command and by a successful save in AddOrUpdateAsync.
    /// </summary>
    private void ExecuteClearDataAndCloseModal()
    {
        _addressBookPassword = null;
        _popupManager.Remove();
    }

    private void ResetFormEntry()
    {
        // New entries default to BRIVAVIK with port 443 and password storing turned on; a later
        // change to IsCreatingBrivavikEntry overrides this flag through the PropertyChanged
        // handler.
        FormEntry.IsBrivavikConnection = true;

        FormEntry.Name = string.Empty;
        FormEntry.Description = string.Empty;
        FormEntry.Address = string.Empty;
        FormEntry.Port = "443";
        FormEntry.User = string.Empty;
        FormEntry.Password = string.Empty;
        FormEntry.PasswordHandler.DoStorePassword = true;
        FormEntry.UseOtp = false;
        FormEntry.AutoMount = false;

        // Called directly because setting DoStorePassword to true raises no change when it was
        // already true, so the password handler would not recompute the labels.
        EntryViewModelHelper.ComputeFormPasswordState(FormEntry.PasswordHandler, _translations);
    }

    private void FillFormEntry(EntryCardViewmodel selectedEntry)
    {
        EntryViewModelHelper.CloneForEdit(selectedEntry, FormEntry, _translations);
    }

    private void EntryEditorModalViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(IsCreatingBrivavikEntry))
        {
            return;
        }

        FormEntry.IsBrivavikConnection = IsCreatingBrivavikEntry;
    }

    private void PasswordHandlerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EntryPasswordHandlerViewModel.DoStorePassword))
        {
            // sender is the PasswordHandler that this handler was attached to in the constructor.
            EntryViewModelHelper.ComputeFormPasswordState((EntryPasswordHandlerViewModel)sender!, _translations);
        }
    }

    private async Task ExecuteCreateOrUpdateEntry()
    {
        // With an invalid form nothing is saved and no error message is set.
        if (FormEntry.IsBusinessFormValid == false)
        {
            return;
        }

        bool otherAutomountEntryExist;

        // The check runs only for auto-mount entries. Update passes the form's Id to the manager
        // check and Create passes none. Any other mode, such as a view-only subclass, throws.
        if (FormEntry.AutoMount)
        {
            switch (EditMode)
            {
                case EntryEditMode.Create:
                    otherAutomountEntryExist = _addressBookManager.CheckIfOtherEntryIsAutoMount();
                    break;
                case EntryEditMode.Update:
                    otherAutomountEntryExist = _addressBookManager.CheckIfOtherEntryIsAutoMount(FormEntry.Id);
                    break;
                default:
                    throw new InvalidOperationException();
            }

            if (otherAutomountEntryExist)
            {
                // The save is not done here; it runs only if the user confirms in the alert.
                ShowAutoMountErrorModal();
                return;
            }
        }

        await ExecuteConfirmEntryCreateOrUpdate();
    }

    /// <summary>
    /// Asks before an entry takes the automatic connection from another one; confirming saves it.
    /// </summary>
    private void ShowAutoMountErrorModal()
    {
        // Confirm removes the alert before saving, and a successful save then calls Remove again
        // through ExecuteClearDataAndCloseModal. Cancel only removes the alert, so the editor
        // stays open with its data.
        _popupManager.Show(new AlertModalViewModel(_translations.AutoMountErrorDescription, _translations.ChangeAccess,
            _translations.Cancel,
            ReactiveCommand.CreateFromTask(async () =>
            {
                _popupManager.Remove();
                await ExecuteConfirmEntryCreateOrUpdate();
            }),
            ReactiveCommand.Create(_popupManager.Remove))
        {
            Id = _automountWarnModalId
        });
    }

    private async Task ExecuteConfirmEntryCreateOrUpdate()
    {
        // Validity is checked again because this method is also reached from the alert's confirm
        // command, not only from the guarded save path.
        if (FormEntry.IsBusinessFormValid)
        {
            bool hasError;
            // ToEntryModel throws InvalidDataException for an unparsable BRIVAVIK port; this call
            // sits outside AddOrUpdateAsync's try, so that exception does not become
            // ApiErrorMessage.
            IAddressBookEntry entryToSave = FormEntry.ToEntryModel();

            switch (EditMode)
            {
                case EntryEditMode.Create:
                    hasError = await AddOrUpdateAsync(entryToSave, _addressBookManager.AddEntry, _translations.AddEntryError);
                    break;
                case EntryEditMode.Update:
                    hasError = await AddOrUpdateAsync(entryToSave, _addressBookManager.UpdateEntry, _translations.UpdateEntryError);
                    break;
                default:
                    throw new InvalidOperationException("Invalid edit mode");
            }
        }
    }

    /// <summary>
    /// Returns true on failure and false on success; the modal closes only on success, so on
    /// failure it stays open and shows the error.
    /// </summary>
    private async Task<bool> AddOrUpdateAsync(IAddressBookEntry entryToSave, Func<IAddressBookEntry, string?, Task> method, string errorMessage)
    {
        try
        {
            if (entryToSave is IAddressBookEntryWithBrivavikInfos brivavik && FormEntry.UseSso)
            {
                // An BRIVAVIK entry with SSO enabled is converted before saving, so SSO entries go
                // through the SSO conversion helper.
                entryToSave = AddressBookEntryHelper.ConvertFromBrivavikEntry(brivavik);
            }

            // method is either AddEntry or UpdateEntry, and the password may be null after an
            // earlier cancel or save.
            await method(entryToSave, _addressBookPassword);
            ExecuteClearDataAndCloseModal();
        }
        catch (Exception e)
        {
            ApiErrorMessage = LocalizedErrorMessage(e, errorMessage);
            return true;
        }

        return false;
    }

    private string LocalizedErrorMessage(Exception e, string defaultMessage)
    {
        // Missing-directory and missing-file errors both map to the single FileNotFound text;
        // every other exception gets the caller's message.
        if (e is DirectoryNotFoundException or FileNotFoundException)
        {
            return _translations.FileNotFound;
        }
        else
        {
            return defaultMessage;
        }
    }
}
