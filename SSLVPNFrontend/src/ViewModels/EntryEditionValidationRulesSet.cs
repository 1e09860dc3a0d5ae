/*
 * Supplies validation for the entry form, adding entry-name checks against the set of names
 * already in use to the address, port and credential checks. Rules here take plain predicates on
 * the property's value instead of observables. User and password are judged as a pair, with each
 * rule reading the other half from the view model. The password rules can write to the view model,
 * blanking the user field so its rule runs again. ValidateBrivavikForm and ValidateOvpnForm reuse
 * the same predicates for a one-shot verdict, adding _f.E terms so that fields the predicates skip
 * cannot pass.
 */
#region

using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using SharedUi.Utils.Helpers;
using SharedUi.Validation;
using SSLVPNCommon.Utils;
using SSLVPNFrontend.Lang;

#endregion

namespace SSLVPNFrontend.ViewModels;

internal class EntryEditionValidationRulesSet : IFormValidationRulesSet
{
    private readonly ConnectionDataFormViewModel _vm;
    private readonly ITranslations _translations;
    /// <summary>
    /// Names already taken, compared by AddressBookEntryHelper.ValidateEntryName; an empty name and
    /// a duplicate come back as different results.
    /// </summary>
    private readonly HashSet<string> _existingEntriesNames;
    private readonly FieldsEditionTracker _f;
    private readonly long _maxImportedFileSize;

    public EntryEditionValidationRulesSet(ConnectionDataFormViewModel formViewModel, ITranslations translations,
        HashSet<string> existingEntriesNames, long maxImportedFileSize)
    {
        _vm = formViewModel;
        _translations = translations;
        _existingEntriesNames = existingEntriesNames;
        _maxImportedFileSize = maxImportedFileSize;
        _f = new FieldsEditionTracker(formViewModel, WatchedEditedProperties);
    }

    public IReadOnlyCollection<ValidationHelper> AddValidationRules()
    {
        // Name gets two rules so that an empty name and a duplicate name show different messages.
        var brivavikAvailableRules = new List<ValidationHelper>
        {
            _vm.ValidationRule(vm => vm.Name,
                IsNameNotEmpty,
                _translations.AccessNameValidation),
            _vm.ValidationRule(vm => vm.Name,
                IsNameNotDuplicate,
                _translations.AccessNameAlreadyExists),
            _vm.ValidationRule(vm => vm.Address,
                IsAddressValid,
                _translations.FirewallAddressValidation),
            _vm.ValidationRule(vm => vm.Port,
                IsPortValid,
                _translations.FirewallPortValidation),
            _vm.ValidationRule(vm => vm.User,
                usr => AreBrivavikCredentialsValid(usr, _vm.Password),
                _translations.UsernameValidation),
            _vm.ValidationRule(vm => vm.Password,
                pwd => IsPasswordValidToUserNameFeedback(_vm.User, pwd),
                _translations.UsernameValidation),
            _vm.ValidationRule(vm => vm.OvpnFile,
                IsOpenVpnFileSizeValid,
                _translations.OvpnFileSizeValidation),
            _vm.ValidationRule(vm => vm.UserOvpn,
                usr => AreOvpnCredentialsValid(usr, _vm.PasswordOvpn),
                _translations.UsernameValidation),
            _vm.ValidationRule(vm => vm.PasswordOvpn,
                pwd => IsPasswordValidToUserNameFeedback(_vm.UserOvpn, pwd),
                _translations.PasswordValidation)
        };

        return brivavikAvailableRules;
    }


    /*
     * Because of the way the UI updates TextBoxes texts, the Validity functions
     * will not be triggered recursively. These functions are checking the value
     * against other values existing in the VM, which might be out of sync.
     *
     * In short: If an Item is updated when another is checked, the check will answer with an OK state on
     * the old value for the second item.
     *
     * Applying an empty content temporarily is a way to trigger the validation functions, and will also
     * trigger the recursive checks.
     */
    private bool IsPasswordValidToUserNameFeedback(string? user, string? password)
    {
        // Null and empty both take this branch; afterwards the user property holds string.Empty
        // even if it was null.
        if (string.IsNullOrEmpty(user))
        {
            /*
             * Initial state of the user check is "OK"; to set the actual one, the field is filled and emptied.
             */

            if (_vm.IsBrivavikConnection)
            {
                _vm.User = " ";
                _vm.User = string.Empty;
            }
            else
            {
                _vm.UserOvpn = " ";
                _vm.UserOvpn = string.Empty;
            }
        }

        // The pair checked depends on the connection type, so the same method serves both the BRIVAVIK
        // and OpenVPN password rules.
        return !_vm.IsBrivavikConnection
            ? AreOvpnCredentialsValid(user, password)
            : AreBrivavikCredentialsValid(user, password);
    }

    private bool IsEmptyEntryName(string? name)
    {
        return AddressBookEntryHelper.ValidateEntryName(name, _existingEntriesNames) ==
               EEntryNameValidationResult.ValidEntryNameIsEmpty;
    }

    private bool IsDuplicateEntryName(string? name)
    {
        return AddressBookEntryHelper.ValidateEntryName(name, _existingEntriesNames) ==
               EEntryNameValidationResult.ValidEntryNameAlreadyExists;
    }

    private bool IsNameNotEmpty(string? name)
    {
        // Both name rules pass whenever _f.E is false for Name.
        return !_f.E(nameof(ConnectionDataFormViewModel.Name)) || !IsEmptyEntryName(name);
    }

    private bool IsNameNotDuplicate(string? name)
    {
        return !_f.E(nameof(ConnectionDataFormViewModel.Name)) || !IsDuplicateEntryName(name);
    }

    private bool IsNameValid(string? name)
    {
        // Used only by the submit checks, which pair it with their own _f.E test since this passes
        // while that test is false.
        return IsNameNotEmpty(name) && IsNameNotDuplicate(name);
    }


    private bool IsAddressValid(string? address)
    {
        return !_f.E(nameof(ConnectionDataFormViewModel.Address)) || !_vm.IsBrivavikConnection ||
               AddressBookEntryHelper.ValidateAddress(address);
    }


    private bool IsPortValid(string? firewallPort)
    {
        return !_f.E(nameof(ConnectionDataFormViewModel.Port)) || !_vm.IsBrivavikConnection ||
               AddressBookEntryHelper.IsPortValid(firewallPort);
    }

    private bool AreBrivavikCredentialsValid(string? user, string? password)
    {
        // The credential checks do not consult _f; the outcome rests only on the connection type,
        // UseSso and AddressBookEntryHelper.ValidateLogin.
        return !_vm.IsBrivavikConnection || _vm.UseSso || AddressBookEntryHelper.ValidateLogin(user, password);
    }


    private bool IsOpenVpnFileSizeValid(IStorageFileWrapper? fileWrapper)
    {
        return _vm.IsBrivavikConnection || fileWrapper is null || fileWrapper.FileSize < _maxImportedFileSize;
    }


    private bool AreOvpnCredentialsValid(string? ovpnUser, string? ovpnPassword)
    {
        // In BRIVAVIK mode the OpenVPN pair is not checked at all.
        return _vm.IsBrivavikConnection || AddressBookEntryHelper.ValidateLogin(ovpnUser, ovpnPassword);
    }

    public bool ValidateBrivavikForm()
    {
        // Requires _f.E true for Name because IsNameValid alone passes while it is false.
        var isNameValid = IsNameValid(_vm.Name) && _f.E(nameof(ConnectionDataFormViewModel.Name));

        var isAddressValid = IsAddressValid(_vm.Address) && _f.E(nameof(ConnectionDataFormViewModel.Address)) &&
                             IsPortValid(_vm.Port);

        // With SSO the credentials are left out, matching AreBrivavikCredentialsValid, which would
        // pass anyway.
        if (_vm.UseSso)
            return isNameValid && isAddressValid;
        var areCredentialsValid = AreBrivavikCredentialsValid(_vm.User, _vm.Password);

        return isNameValid && isAddressValid && areCredentialsValid;
    }

    public bool ValidateOvpnForm()
    {
        var isNameValid = IsNameValid(_vm.Name) && _f.E(nameof(ConnectionDataFormViewModel.Name));

        // An OpenVPN entry also needs an imported file; its size is judged only by the OvpnFile
        // rule, not here.
        return isNameValid && _vm.OvpnFile is not null && AreOvpnCredentialsValid(_vm.UserOvpn, _vm.PasswordOvpn);
    }

    public FieldsEditionTracker GetTracker()
    {
        return _f;
    }

    /// <summary>
    /// Names handed to the FieldsEditionTracker; Password and OvpnFile are not in the list, and the
    /// checks on them never call _f.E.
    /// </summary>
    private string[] WatchedEditedProperties =>
    [
        nameof(ConnectionDataFormViewModel.Name),
        nameof(ConnectionDataFormViewModel.Address),
        nameof(ConnectionDataFormViewModel.Port),
        nameof(ConnectionDataFormViewModel.UseSso),
        nameof(ConnectionDataFormViewModel.User),
        nameof(ConnectionDataFormViewModel.UserOvpn),
        nameof(ConnectionDataFormViewModel.PasswordOvpn)
    ];
}
