/*
 * Holds bindable state for a connection toggle: its command, caption, an up flag and four status
 * flags. Setting IsError, IsValid, IsIdle or IsWorking to true calls InvalidateOthersExceptSelf,
 * which sets the other three to false, so at most one of them stays true after such a set; setting
 * a flag to false clears nothing else. IsEnabled can't be set from outside and follows whether a
 * command is present.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System.Windows.Input;
using ReactiveUI;
using System.Runtime.CompilerServices;

namespace SharedUi.Utils.Controls;

public class ConnectionToggleViewData : ViewModelBase
{
    private ICommand _toggleCommand;
    private bool _isEnabled;
    private string _toggleText;
    private bool _isUp;
    private bool _isError;
    private bool _isValid;
    private bool _isIdle;
    private bool _isWorking;

    public ICommand ToggleCommand
    {
        get => _toggleCommand;
        set
        {
            this.RaiseAndSetIfChanged(ref _toggleCommand, value);
            // IsEnabled is derived here, so a null command disables the toggle without callers
            // setting the flag themselves.
            IsEnabled = value != null;
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        private set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
    }

    public string ToggleText
    {
        get => _toggleText;
        set => this.RaiseAndSetIfChanged(ref _toggleText, value);
    }

    public bool IsUp
    {
        get => _isUp;
        set => this.RaiseAndSetIfChanged(ref _isUp, value);
    }

    public bool IsError
    {
        get => _isError;
        set
        {
            // Nested calls from InvalidateOthersExceptSelf pass false, so they skip this branch
            // and do not recurse.
            if (this.RaiseAndSetIfChanged(ref _isError, value) && value)
            {
                InvalidateOthersExceptSelf();
            }
        }
    }

    public bool IsValid
    {
        get => _isValid;
        set
        {
            if (this.RaiseAndSetIfChanged(ref _isValid, value) && value)
            {
                InvalidateOthersExceptSelf();
            }
        }
    }

    public bool IsIdle
    {
        get => _isIdle;
        set
        {
            if (this.RaiseAndSetIfChanged(ref _isIdle, value) && value)
            {
                InvalidateOthersExceptSelf();
            }
        }
    }

    public bool IsWorking
    {
        get => _isWorking;
        set
        {
            if (this.RaiseAndSetIfChanged(ref _isWorking, value) && value)
            {
                InvalidateOthersExceptSelf();
            }
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, for example "IsValid" when called
    /// from the IsValid setter, so that flag is skipped and the other three are cleared.
    /// </summary>
    private void InvalidateOthersExceptSelf([CallerMemberName] string active = "")
    {
        // Passing "" would invalidate all indistinguishably
        if (active != nameof(IsError))
            IsError = false;
        if (active != nameof(IsValid))
            IsValid = false;
        if (active != nameof(IsIdle))
            IsIdle = false;
        if (active != nameof(IsWorking))
            IsWorking = false;
    }
}
