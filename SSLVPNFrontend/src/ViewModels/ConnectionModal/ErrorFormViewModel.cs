/*
 * Holds the connection form's fields and visibility, and two kinds of validity. ReactiveUI
 * validation rules attach translated messages to FormAddress and FormLogin, while a
 * PropertyChanged handler recomputes IsBusinessFormValid from the same two checks. The rule
 * subscriptions are owned by _disposables and released in Dispose.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Disposables;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using SSLVPNCommon.Utils;
using SharedUi;
using SSLVPNFrontend.Lang;

namespace SSLVPNFrontend.ViewModels.ConnectionModal;

/// <summary>
/// Backs the connection form. IsBusinessFormValid is recomputed on every property change, so a
/// change to IsBrivavikDirectOnly alone also updates it.
/// </summary>
public class ErrorFormViewModel : ViewModelBase
{
    private readonly ITranslations _translations;

    public ErrorFormViewModel(ITranslations translations)
    {
        _translations = translations;
        AddValidationRules();
        
        PropertyChanged += ErrorFormPropertyChanged;
    }

    internal void Show()
    {
        if (IsVisible)
        {
            return;
        }

        // Setting IsVisible raises PropertyChanged, so showing or hiding the form also recomputes
        // IsBusinessFormValid.
        IsVisible = true;
    }

    internal void Hide()
    {
        if (!IsVisible)
        {
            return;
        }

        IsVisible = false;
    }
    
    public bool IsVisible
    {
        get => _isVisible;
        private set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }

    public bool IsBrivavikDirectOnly
    {
        get => _isBrivavikDirectOnly;
        set => this.RaiseAndSetIfChanged(ref _isBrivavikDirectOnly, value);
    }

    public string FormAddress
    {
        get => _formAddress;
        set => this.RaiseAndSetIfChanged(ref _formAddress, value);
    }

    public string FormLogin
    {
        get => _formLogin;
        set => this.RaiseAndSetIfChanged(ref _formLogin, value);
    }

    public string FormPassword
    {
        get => _formPassword;
        set => this.RaiseAndSetIfChanged(ref _formPassword, value);
    }

    public bool FormOtp
    {
        get => _formOtp;
        set => this.RaiseAndSetIfChanged(ref _formOtp, value);
    }

    public string FormOtpPassword
    {
        get => _formOtpPassword;
        set => this.RaiseAndSetIfChanged(ref _formOtpPassword, value);
    }

    public bool IsBusinessFormValid
    {
        get => _isBusinessFormValid;
        private set => this.RaiseAndSetIfChanged(ref _isBusinessFormValid, value);
    }

    private bool IsFirewallAddressValid(string firewallAddress)
    {
        // The address is checked only when IsBrivavikDirectOnly is set. Otherwise any value passes,
        // including an empty one.
        return !IsBrivavikDirectOnly || RegexHelper.IsValidAddress(firewallAddress);
    }
    
    private bool IsUserValid(string formLogin)
    {
        // A login made only of whitespace, such as "  ", fails just as an empty one does.
        return !string.IsNullOrWhiteSpace(formLogin);
    }

    public bool DisplayPasswordField
    {
        get => _displayPasswordField;
        set => this.RaiseAndSetIfChanged(ref _displayPasswordField, value);
    }

    private void AddValidationRules()
    {
        // The address rule observes only FormAddress, so its message is re-evaluated when the
        // address changes and not when IsBrivavikDirectOnly alone changes.
        var disposables = new List<ReactiveUI.Validation.Helpers.ValidationHelper>
        {
            this.ValidationRule(
                vm => vm.FormAddress,
                this.WhenAnyValue(x => x.FormAddress, IsFirewallAddressValid),
                _translations.FirewallAddressValidation),
            this.ValidationRule(
                vm => vm.FormLogin,
                this.WhenAnyValue(x => x.FormLogin, IsUserValid),
                _translations.UsernameValidation)
        };
        
        // Tying each helper to _disposables ends the rule subscriptions when the view model is
        // disposed.
        disposables.ForEach(h => h.DisposeWith(_disposables));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The composite releases the validation subscriptions registered in AddValidationRules.
        _disposables.Dispose();
    }
    
    private readonly CompositeDisposable _disposables = new();

    private bool _isVisible;
    private bool _isBrivavikDirectOnly;
    private string _formAddress = string.Empty;
    private string _formLogin = string.Empty;
    private string _formPassword = string.Empty;
    private bool _formOtp;
    private string _formOtpPassword = string.Empty;
    private bool _isBusinessFormValid;
    private bool _displayPasswordField;
    /// <summary>
    /// The starting value of false matches the starting fields: the address passes because
    /// IsBrivavikDirectOnly is false, but the empty login fails. Setting IsBusinessFormValid raises
    /// PropertyChanged again and re-enters this handler once. RaiseAndSetIfChanged then finds the
    /// value unchanged and stops the recursion.
    /// </summary>
    private void ErrorFormPropertyChanged(object? c, PropertyChangedEventArgs e)
    {
        IsBusinessFormValid = IsFirewallAddressValid(FormAddress) && IsUserValid(FormLogin);
    }
}
