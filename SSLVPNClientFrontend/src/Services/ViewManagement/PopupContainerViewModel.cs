/*
 * Mirrors the popup manager's current modal and pending-queue state as bindable properties, and
 * moves keyboard focus into newly shown popup content. The manager's PopupContentChanged event
 * sets Content, which also sets IsVisible. Non-null content then starts a depth-first search of
 * its tree for the first visible, empty TextBox or HiddenPasswordTextBox. That field is focused at
 * SystemIdle priority and remembered, so it can be refocused when the window is activated again.
 * Dismiss closes the top popup through the manager only when its view model allows light dismiss.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ModuleApi;
using ReactiveUI;
using SharedUi;
using SharedUi.Utils.Controls;
using System;
using System.Threading.Tasks;

namespace SSLVPNClientFrontend.Services.ViewManagement;

internal class PopupContainerViewModel : ViewModelBase
{
    /// <summary>
    /// Subscribed to in the constructor for content and queue changes; Dismiss calls its Remove to
    /// pop the top modal.
    /// </summary>
    private readonly IPopupManagerConfig _popupManager;

    private UserControl? _content;
    private bool _isVisible;
    private bool _hasPendingModals;
    /// <summary>
    /// Element to refocus on window activation, set by the content focus search or by
    /// TrackLastFocusedElement; while it is null, activation focuses nothing.
    /// </summary>
    private IInputElement? _lastFocusedElement;

    public PopupContainerViewModel(IPopupManagerConfig popupManager)
    {
        _popupManager = popupManager;

        _popupManager.PopupContentChanged += PopupContentChanged;
        _popupManager.PendingModalsChanged += OnPendingModalsChanged;
    }

    public UserControl? Content
    {
        get => _content;
        set
        {
            _ = this.RaiseAndSetIfChanged(ref _content, value);
            // Visibility follows the content: the manager's null notification hides the container,
            // and any view shows it.
            IsVisible = value != null;
        }
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => _ = this.RaiseAndSetIfChanged(ref _isVisible, value);
    }

    public bool HasPendingModals
    {
        get => _hasPendingModals;
        set => _ = this.RaiseAndSetIfChanged(ref _hasPendingModals, value);
    }

    /// <summary>
    /// Does nothing when Content is null, when its DataContext is not an IModalContract, or when
    /// the contract does not allow light dismiss.
    /// </summary>
    internal void Dismiss()
    {
        if (Content?.DataContext is IModalContract modalContract
            && modalContract.IsLightDismiss)
        {
            _popupManager.Remove();
        }
    }

    internal async Task HandleFocusOnWindowActivatedAsync(bool isEffectivelyVisible)
    {
        // Runs at SystemIdle, after pending higher-priority dispatcher work; nothing is focused
        // when the container is not effectively visible or no element was tracked.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (isEffectivelyVisible && _lastFocusedElement != null)
            {
                _lastFocusedElement.Focus();
            }
        }, DispatcherPriority.SystemIdle);
    }

    internal void TrackLastFocusedElement(IInputElement? inputElement)
    {
        _lastFocusedElement = inputElement;
    }

    private void OnPendingModalsChanged(bool hasPendingModals)
    {
        HasPendingModals = hasPendingModals;
    }

    /// <summary>
    /// As an async void event handler, the manager cannot await it. A null content clears Content
    /// and skips the focus search.
    /// </summary>
    private async void PopupContentChanged(UserControl newContent)
    {
        Content = newContent;

        // Focus on first empty input field of newly added content.
        if (Content != null)
        {
            await HandleFocusOnNewPopupContentAsync(Content);
        }
    }

    private async Task HandleFocusOnNewPopupContentAsync(UserControl content)
    {
        // The view's own Content must be a Visual; a view whose Content is null or a plain object
        // throws here.
        if (content.Content is not Visual v)
        {
            throw new InvalidOperationException("Root control must be a visual control");
        }

        var firstInput = FindFirstVisibleEmptyInputFieldRecursive(v);
        if (firstInput != null)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (firstInput is TextBox textBox)
                {
                    textBox.Focus();
                }
                else if (firstInput is HiddenPasswordTextBox hiddenPasswordTextBox)
                {
                    hiddenPasswordTextBox.FocusTextBox();
                }

                // Remembered so that window activation later restores focus to this same field.
                _lastFocusedElement = firstInput;
            }, DispatcherPriority.SystemIdle);
        }
    }

    /// <summary>
    /// Depth-first search that returns the first match. It searches UserControl content first, then
    /// ContentControl content, then each visual child in order, testing a child before descending
    /// into it. The object passed in is only searched and is never matched itself. Example: a
    /// StackPanel holding a filled TextBox and then an empty one returns the second.
    /// </summary>
    private Control? FindFirstVisibleEmptyInputFieldRecursive(object? vRaw)
    {
        static bool IsMatch(Visual vMatch)
        {
            // Text or Password must be null or empty: a TextBox whose Text is "" matches, one
            // holding any character does not.
            return vMatch is TextBox { IsEffectivelyVisible: true, Text: null or { Length: 0 } }
                or HiddenPasswordTextBox { IsEffectivelyVisible: true, Password: null or { Length: 0 } };
        }

        if (vRaw == null)
        {
            return null;
        }

        if (vRaw is Visual v)
        {
            if (vRaw is UserControl uc)
            {
                if (FindFirstVisibleEmptyInputFieldRecursive(uc.Content) is { } control)
                {
                    return control;
                }
            }

            if (vRaw is ContentControl contentControl)
            {
                if (FindFirstVisibleEmptyInputFieldRecursive(contentControl.Content) is { } control)
                {
                    return control;
                }
            }

            foreach (var child in v.GetVisualChildren())
            {
                Control? control;

                if (IsMatch(child))
                {
                    return (Control)child;
                }

                control = child switch
                {
                    Panel p => FindFirstVisibleEmptyInputFieldRecursive(p),
                    Border b => FindFirstVisibleEmptyInputFieldRecursive(b),
                    ContentControl c => FindFirstVisibleEmptyInputFieldRecursive(c.Content),
                    TabControl tab => FindSelectedChildControl(tab),
                    _ => FindFirstVisibleEmptyInputFieldRecursive(child)
                };

                if (control != null)
                {
                    return control;
                }
            }
        }

        return null;
    }

    private Control? FindSelectedChildControl(TabControl tab)
    {
        // Non-TabItemButton selections yield no match, and the search moves on to the next
        // sibling.
        if (tab.SelectedItem is not TabItemButton tabItemButton)
        {
            return null;
        }

        return FindFirstVisibleEmptyInputFieldRecursive(tabItemButton.Content);
    }
}
