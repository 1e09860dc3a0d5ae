using System.Reactive.Disposables;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using SSLVPNCommon.Utils;
using SSLVPNFrontend.Lang;
using SharedUi;
using System.Collections.Generic;
using ReactiveUI.Validation.Helpers;

namespace SSLVPNFrontend.ViewModels.ConnectionModal;

/// <summary>
/// Viewmodel containing error form to edit firewall address, user name and password.
/// </summary>
/// <seealso cref="ViewModelBase" />
public class ErrorFormViewmodel : ViewModelBase
{
    private readonly ITranslations _translations;
    private readonly CompositeDisposable _disposables = new();
    private bool _isVisible;
    private bool _isBrivavikDirectOnly;
    private bool _isBusinessFormValid;
    private string _formAddress = string.Empty;
    private string _formLogin = string.Empty;
    private string _formPassword = string.Empty;
    private bool _formOtp;
    private string _formOtpPassword = string.Empty;

    public ErrorFormViewmodel(ITranslations translations) {
        _translations = translations;
        // Rules are registered before the PropertyChanged handler so the validation state exists
        // from the first property change.
        AddValidationRules();
        // Every property change, including IsVisible and IsBusinessFormValid itself, recomputes
        // the overall flag; the setter raises only on an actual change, so this does not loop.
        PropertyChanged += ErrorFormPropertyChanged;
    }
    
    internal void Show() {
        if (IsVisible) {
            return;
        }

        IsVisible = true;
    }

    internal void Hide() {
        if (IsVisible == false) {
            return;
        }

        IsVisible = false;
    }

    /// <summary>
    /// Indicates whether this error form is visible.
    /// </summary>
    public bool IsVisible { get => _isVisible; private set => this.RaiseAndSetIfChanged(ref _isVisible, value); }
    /// <summary>
    /// Indicates whether the firewall address is used directly, in which case it must be a valid address.
    /// </summary>
    public bool IsBrivavikDirectOnly { get => _isBrivavikDirectOnly; set => this.RaiseAndSetIfChanged(ref _isBrivavikDirectOnly, value); }
    /// <summary>
    /// The target host or IP address for the Velrabex firewall.
    /// </summary>
    public string FormAddress { get => _formAddress; set => this.RaiseAndSetIfChanged(ref _formAddress, value); }
    /// <summary>
    /// The username for VPN authentication.
    /// </summary>
    public string FormLogin { get => _formLogin; set => this.RaiseAndSetIfChanged(ref _formLogin, value); }
    /// <summary>
    /// The password for VPN authentication.
    /// </summary>
    public string FormPassword { get => _formPassword; set => this.RaiseAndSetIfChanged(ref _formPassword, value); }
    /// <summary>
    /// Gets or sets a value indicating whether two-factor authentication (OTP) is enabled.
    /// </summary>
    public bool FormOtp { get => _formOtp; set => this.RaiseAndSetIfChanged(ref _formOtp, value); }

    /// <summary>
    /// Gets or sets the one-time password for two-factor authentication.
    /// </summary>
    public string FormOtpPassword { get => _formOtpPassword; set => this.RaiseAndSetIfChanged(ref _formOtpPassword, value); }
    /// <summary>
    /// Gets a value indicating whether all form fields are valid.
    /// </summary>
    public bool IsBusinessFormValid { get => _isBusinessFormValid; private set => this.RaiseAndSetIfChanged(ref _isBusinessFormValid, value); }

    private bool IsFirewallAddressValid(string firewallAddress) {
        // When IsBrivavikDirectOnly is false any address, even empty, passes; only direct mode requires
        // a well-formed address.
        return IsBrivavikDirectOnly == false || RegexHelper.IsValidAddress(firewallAddress);
    }
    
    private bool IsUserValid(string formLogin) {
        // Null, empty or whitespace-only logins fail; the password and OTP fields are never
        // validated.
        return string.IsNullOrWhiteSpace(formLogin) == false;
    }
    
    private void AddValidationRules() {
        new List<ValidationHelper> {
            // Each rule re-evaluates when its field changes; changing IsBrivavikDirectOnly alone does
            // not re-run the address rule until FormAddress changes.
            this.ValidationRule(vm => vm.FormAddress,
                this.WhenAnyValue(x => x.FormAddress, IsFirewallAddressValid),
                _translations.FirewallAddressValidation),
            this.ValidationRule(vm => vm.FormLogin,
                this.WhenAnyValue(x => x.FormLogin, IsUserValid),
                _translations.UsernameValidation),
        }.ForEach(h => h.DisposeWith(_disposables));
    }
    
    private void ErrorFormPropertyChanged(object? h, System.ComponentModel.PropertyChangedEventArgs e) {
        // Computed separately from the ValidationRule helpers so a single bool can drive the form,
        // using the same two checks.
        IsBusinessFormValid = IsFirewallAddressValid(FormAddress) && IsUserValid(FormLogin);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing) {
        base.Dispose(disposing);
        // Disposed after the base so validation subscriptions are released even though the base
        // may have already cleared its own state.
        _disposables.Dispose();
    }
}
