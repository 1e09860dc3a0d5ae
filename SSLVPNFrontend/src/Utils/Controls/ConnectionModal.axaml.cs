using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Threading;
using ModuleApi;
using SSLVPNFrontend.ViewModels.ConnectionModal;

namespace SSLVPNFrontend.Utils.Controls;

[PopupType(typeof(ConnectionModalViewModel))]
public partial class ConnectionModal : UserControl
{
    private readonly Dictionary<string, Action> _fieldsNameToFocus;
    private IInputElement? _lastFocusedElement;

    public ConnectionModal()
    {
        // Keys come from nameof on the view model properties, so a request must pass that property
        // name. Password and OTP fields are HiddenPasswordTextBox, focused through FocusTextBox.
        _fieldsNameToFocus = new()
        {
            {nameof(ErrorFormViewModel.FormAddress), () => PART_FormAddress.Focus()},
            {nameof(ErrorFormViewModel.FormLogin), () => PART_FormLogin.Focus()},
            {nameof(ErrorFormViewModel.FormPassword), () => PART_FormPassword.FocusTextBox()},
            {nameof(ErrorFormViewModel.FormOtpPassword), () => PART_FormOtp.FocusTextBox()}
        };

        _lastFocusedElement = null;
            
        InitializeComponent();
        DataContextChanged += ConnectionModalDataContextChanged;

        // Focus is restored on activation only in a classic desktop lifetime with a main window;
        // otherwise no handler is attached.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifeTime ||
            lifeTime.MainWindow is not {} mainWindow)
            return;
            
        mainWindow.Activated += MainWindowActivated;
    }
    
    private async void MainWindowActivated(object? sender, EventArgs e)
    {
        // Stays null until a focusable element inside this control has received focus.
        if (_lastFocusedElement is null) return;
        _lastFocusedElement?.Focus();
    }

    private void ConnectionModalDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is not ConnectionModalViewModel vm) return;
        vm.RequestFocus += ViewModelRequestedFocus;
    }

    /// <summary>
    /// Handles focus requests from the viewmodel.
    /// This is not using an event to bridge as we need to
    /// wait for the function to return before continueing
    /// with the other handlers for correct UI.
    /// </summary>
    private async void ViewModelRequestedFocus( string fieldToFocus)
    {
        if (DataContext is not ConnectionModalViewModel) return;
        await Focus(fieldToFocus);
    }

    /// <summary>
    /// We keep in memory the last focused element, as we donÖt want to focus stop working window when user alt+tab to the Velrabex UI.
    /// </summary>
    protected override void OnGotFocus(GotFocusEventArgs e)
    {
        base.OnGotFocus(e);
        // Only focusable sources are recorded, so the restore target can take focus.
        if (e.Source is IInputElement { Focusable: true } inputElement)
        {
            _lastFocusedElement = inputElement;
        }
    }

    private async Task Focus(string fieldToFocus)
    {
        // Unknown field names are ignored.
        if(!_fieldsNameToFocus.TryGetValue(fieldToFocus, out Action? focusHandler)) return;
        // SystemIdle is the lowest dispatcher priority, so focus runs after queued work such as
        // layout.
        await Dispatcher.UIThread.InvokeAsync(focusHandler, DispatcherPriority.SystemIdle);
    }
}
