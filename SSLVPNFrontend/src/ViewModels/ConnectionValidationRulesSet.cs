/*
 * Supplies the connection form's validation for one ConnectionDataFormViewModel.
 * AddValidationRules registers six reactive rules, each re-run when its own property changes.
 * ValidateBrivavikForm and ValidateOvpnForm give a one-shot verdict on the whole form. Both paths
 * share the same predicates, which read the view model's connection type and the
 * FieldsEditionTracker held in _f. Most predicates pass outright while _f.E is false for their
 * field or the form is set to the other connection type, and the submit checks add _f.E terms of
 * their own so that such fields cannot pass unchecked.
 */
#region

using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using SharedUi.Utils.Helpers;
using SharedUi.Validation;
using SSLVPNCommon.Utils;
using SSLVPNFrontend.Lang;

#endregion

namespace SSLVPNFrontend.ViewModels;

internal class ConnectionValidationRulesSet : IFormValidationRulesSet
{
    private readonly ConnectionDataFormViewModel _vm;
    private readonly ITranslations _translations;
    private readonly FieldsEditionTracker _f;
    /// <summary>
    /// Upper bound for an imported OpenVPN file's size; the comparison is strict, so with a bound
    /// of 100 a FileSize of 99 passes and 100 fails.
    /// </summary>
    private readonly long _maxImportedFileSize;

    public ConnectionValidationRulesSet(ConnectionDataFormViewModel formViewModel, ITranslations translations,
        long maxImportedFileSize)
    {
        _vm = formViewModel;
        _translations = translations;
        _maxImportedFileSize = maxImportedFileSize;
        // Built last, from the watched-name list; the predicates and GetTracker all use this one
        // instance.
        _f = new FieldsEditionTracker(formViewModel, WatchedEditedProperties);
    }

    /// <summary>
    /// Each rule re-evaluates when its own property changes; rules that read other VM values such
    /// as IsBrivavikConnection or UseSso are not re-run when those values change.
    /// </summary>
    public IReadOnlyCollection<ValidationHelper> AddValidationRules()
    {
        var brivavikAvailableRules = new List<ValidationHelper>
        {
            _vm.ValidationRule(vm => vm.Address,
                _vm.WhenAnyValue(x => x.Address, IsAddressValid),
                _translations.FirewallAddressValidation),
            _vm.ValidationRule(vm => vm.Port,
                _vm.WhenAnyValue(x => x.Port, IsPortValid),
                _translations.FirewallPortValidation),
            _vm.ValidationRule(vm => vm.User,
                _vm.WhenAnyValue(x => x.User, IsUserValid),
                _translations.UsernameValidation),
            _vm.ValidationRule(vm => vm.OvpnFile,
                _vm.WhenAnyValue(x => x.OvpnFile, IsOpenVpnFileSizeValid),
                _translations.OvpnFileSizeValidation),
            _vm.ValidationRule(vm => vm.UserOvpn,
                _vm.WhenAnyValue(x => x.UserOvpn, IsOvpnUserValid),
                _translations.UsernameValidation),
            _vm.ValidationRule(vm => vm.PasswordOvpn,
                _vm.WhenAnyValue(x => x.PasswordOvpn, IsOvpnPasswordValid),
                _translations.PasswordValidation)
        };

        return brivavikAvailableRules;
    }

    private bool IsAddressValid(string? address)
    {
        // Address is only checked once edited and only for BRIVAVIK connections; OpenVPN entries take
        // their server from the imported file.
        return !_f.E(nameof(ConnectionDataFormViewModel.Address)) || !_vm.IsBrivavikConnection ||
               AddressBookEntryHelper.ValidateAddress(address);
    }

    private bool IsPortValid(string? firewallPort)
    {
        return !_f.E(nameof(ConnectionDataFormViewModel.Port)) || !_vm.IsBrivavikConnection ||
               AddressBookEntryHelper.IsPortValid(firewallPort);
    }

    private bool IsUserValid(string? user)
    {
        // SSO connections need no user name, so the check passes whenever UseSso is set.
        return !_f.E(nameof(ConnectionDataFormViewModel.User)) || !_vm.IsBrivavikConnection || _vm.UseSso ||
               !string.IsNullOrWhiteSpace(user);
    }

    private bool IsOpenVpnFileSizeValid(IStorageFileWrapper? fileWrapper)
    {
        // Unlike the other predicates this does not consult _f; only the connection type, a
        // missing file or the size bound decide.
        return _vm.IsBrivavikConnection || fileWrapper is null || fileWrapper.FileSize < _maxImportedFileSize;
    }

    private bool IsOvpnUserValid(string? ovpnUser)
    {
        return !_f.E(nameof(ConnectionDataFormViewModel.UserOvpn)) || _vm.IsBrivavikConnection ||
               !string.IsNullOrWhiteSpace(ovpnUser);
    }

    private bool IsOvpnPasswordValid(string? ovpnPassword)
    {
        return !_f.E(nameof(ConnectionDataFormViewModel.PasswordOvpn)) || _vm.IsBrivavikConnection ||
               !string.IsNullOrWhiteSpace(ovpnPassword);
    }

    public bool ValidateBrivavikForm()
    {
        // IsAddressValid passes by itself while _f.E is false for Address, so the explicit _f.E
        // term keeps the form invalid until that test is true; the port has no such term and
        // passes while its own _f.E is false.
        var isAddressValid = IsAddressValid(_vm.Address) && _f.E(nameof(ConnectionDataFormViewModel.Address)) &&
                             IsPortValid(_vm.Port);

        if (_vm.UseSso)
            return isAddressValid;

        // Reached only without SSO; the user needs both a non-blank value and _f.E true for User.
        var isUserValid = IsUserValid(_vm.User) && _f.E(nameof(ConnectionDataFormViewModel.User));

        return isAddressValid && isUserValid;
    }

    public bool ValidateOvpnForm()
    {
        // An OpenVPN form is accepted once a file is chosen and the user name is non-blank with
        // _f.E true for UserOvpn.
        return _vm.OvpnFile is not null && IsOvpnUserValid(_vm.UserOvpn) &&
               _f.E(nameof(ConnectionDataFormViewModel.UserOvpn));
    }

    public FieldsEditionTracker GetTracker()
    {
        return _f;
    }

    private string[] WatchedEditedProperties =>
    [
        nameof(ConnectionDataFormViewModel.Address),
        nameof(ConnectionDataFormViewModel.Port),
        nameof(ConnectionDataFormViewModel.UseSso),
        nameof(ConnectionDataFormViewModel.User),
        nameof(ConnectionDataFormViewModel.UserOvpn),
        nameof(ConnectionDataFormViewModel.PasswordOvpn)
    ];
}
