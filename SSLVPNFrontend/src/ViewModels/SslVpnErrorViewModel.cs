/*
 * Switches the shared content area to this error view while the SSL VPN service is unavailable,
 * and back to the earlier view once it returns. Each state report arrives through
 * SslVpnServiceStateChanged, and the replaced view waits in _previousViewModel between the two
 * calls.
 */
using ModuleApi.Messaging.Messages;
using ModuleApi.Messaging;
using SharedLogging.Abstractions;
using SharedUi;
using System;

namespace SSLVPNFrontend.ViewModels;

public class SslVpnErrorViewModel : ViewModelBase
{
    private readonly IMessagePublisher _messagePublisher;
    private readonly ViewService _viewService;
    private readonly ILog _logger;
    private object _previousViewModel;

    public SslVpnErrorViewModel(IMessagePublisher messagePublisher, ViewService viewService, INamedLoggerProvider loggerProvider)
    {
        _messagePublisher = messagePublisher;
        _viewService = viewService;
        _logger = loggerProvider.GetLogger(nameof(SslVpnErrorViewModel));
    }

    internal void SslVpnServiceStateChanged(bool isAvailable, Exception exception)
    {
        if (exception is not null)
        {
            _logger.Log(ELogSeverity.Error, exception, "Exception occurred in HttpClientHelper.");
        }
        
        if (isAvailable)
        {
            if (_previousViewModel is not null)
            {
                _viewService.SetCurrentContent((ViewModelBase)_previousViewModel);
            }
        }
        else
        {
            // The view shown before the outage is kept so the available branch can restore it;
            // before any outage it is null and nothing is restored.
            _previousViewModel = _viewService.GetCurrentContent();
            _viewService.SetCurrentContent(this);
            _messagePublisher.Publish(new RequestShowMainWindowMessage());
        }
    }
}
