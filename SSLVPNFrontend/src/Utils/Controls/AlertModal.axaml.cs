/*
 * A confirmation popup made of a view and its view model: the PopupType attribute on AlertModal
 * names AlertModalViewModel, which holds the explanation text, the two button labels and the two
 * commands. The view model's constructor fills these values in, and each later change through a
 * property setter is reported so bound controls update.
 */
using System;
using System.Windows.Input;
using Avalonia.Controls;
using ModuleApi;
using ReactiveUI;
using SharedUi;

namespace SSLVPNFrontend.Utils.Controls;

[PopupType(typeof(AlertModalViewModel))]
public partial class AlertModal : UserControl
{
    public AlertModal()
    {
        // Loads the control's markup, so without this call the popup shows no content.
        InitializeComponent();
    }
}

/// <summary>
/// Contents of a confirmation dialog. The caller sets the texts and commands, and the bindings
/// follow each change.
/// </summary>
public class AlertModalViewModel : ViewModelBase, IModalContract
{
    private string? _explanationText;
    private string? _confirmText;
    private string? _cancelText;
    private ICommand? _confirmCommand;
    private ICommand? _cancelCommand;

    /// <summary>
    /// Any argument may be null; the fields are set directly, so no change notifications fire for
    /// these first values.
    /// </summary>
    public AlertModalViewModel(string? explanationText, string? confirmText, string? cancelText, ICommand? confirmCommand,
        ICommand? cancelCommand)
    {
        _explanationText = explanationText;
        _confirmText = confirmText;
        _cancelText = cancelText;
        _confirmCommand = confirmCommand;
        _cancelCommand = cancelCommand;
    }

    /// <summary>
    /// A plain property, so assigning it raises no change notification.
    /// </summary>
    public string Id { get; set; }
    public string? ExplanationText
    {
        get => _explanationText;
        // Setting the value it already holds raises nothing; only a different value notifies
        // bindings.
        set => this.RaiseAndSetIfChanged(ref _explanationText, value);
    }
    public string? ConfirmText
    {
        get => _confirmText;
        set => this.RaiseAndSetIfChanged(ref _confirmText, value);
    }
    public string? CancelText
    {
        get => _cancelText;
        set => this.RaiseAndSetIfChanged(ref _cancelText, value);
    }
    public ICommand? ConfirmCommand
    {
        get => _confirmCommand;
        set => this.RaiseAndSetIfChanged(ref _confirmCommand, value);
    }
    public ICommand? CancelCommand
    {
        get => _cancelCommand;
        set => this.RaiseAndSetIfChanged(ref _cancelCommand, value);
    }

    /// <summary>
    /// Always false, so clicking outside the dialog does not dismiss it.
    /// </summary>
    public bool IsLightDismiss => false;

    /// <summary>
    /// Starts as null and raises no change notification when set.
    /// </summary>
    public Func<IModalContract, bool>? AllowedChildrenModalPredicate { get; set; }
}
