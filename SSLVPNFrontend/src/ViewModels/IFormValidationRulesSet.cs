/*
 * Declares the validation contract a form view model exposes: building its rule helpers, checking
 * two kinds of form, and giving access to a field edit tracker.
 */
using System.Collections.Generic;
using ReactiveUI.Validation.Helpers;
using SharedUi.Validation;

namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// Abstraction for mainviewmodel.
/// </summary>
internal interface IFormValidationRulesSet
{
    public IReadOnlyCollection<ValidationHelper> AddValidationRules();
    public bool ValidateBrivavikForm();
    public bool ValidateOvpnForm();
    public FieldsEditionTracker GetTracker();
}
