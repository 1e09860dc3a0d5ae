/*
 * Tracks whether the connection modal is open and opens it only when the main window is visible or
 * the caller forces it, publishing a message that asks for the main window to be shown; closing
 * can happen at once or after a delay.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ModuleApi.Messaging;
using ModuleApi.Messaging.Messages;
using ReactiveUI;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SharedUi;

namespace SSLVPNFrontend.ViewModels.ConnectionModal;

public class ConnectionModalVisibilityComponent(ILog logger, IMessagePublisher messagePublisher) : ViewModelBase
{
    private ILog _logger = logger;
    private IMessagePublisher _messagePublisher = messagePublisher;
    public bool IsConnectionModalOpen
    {
        get;
        private set
        {
            // Raises the change notification on every assignment, even when the value is
            // unchanged.
            field = value;
            this.RaisePropertyChanged(nameof(IsConnectionModalOpen));
        }
    }

    public void Open(bool force)
    {
        // A second Open neither republishes the message nor logs.
        if (IsConnectionModalOpen)
        {
            return;
        }

        // Counts as hidden when there is no classic desktop lifetime or no main window.
        var isGuiVisible = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.IsVisible ?? false;
        if (!isGuiVisible && !force)
        {
            return;
        }

        _messagePublisher.Publish(new RequestShowMainWindowMessage());
        _logger.LogDebugDump("Connection modal opening request", "Gui is visible", isGuiVisible, "Force", force);
        IsConnectionModalOpen = true;
    }

    public Task CloseWithDelay()
    {
        _logger.Log(ELogSeverity.Debug, "Connection modal closing with delay request");
        // Default delay of three seconds before the modal closes.
        return CloseWithDelay(TimeSpan.FromSeconds(3));
    }

    public async Task CloseWithDelay(TimeSpan delay)
    {
        await Task.Delay(delay);
        _logger.Log(ELogSeverity.Debug, "Closing delay is over");
        Close();
    }

    public void Close()
    {
        _logger.Log(ELogSeverity.Debug, "Modal definitively closed");
        IsConnectionModalOpen = false;
    }
}
