/*
 * Shows debug logging as a toggle. InitAsync sets the backing field from the stored log level and
 * only raises the notification, so the service is not called. A user change notifies the view and
 * starts switching debug mode without awaiting it.
 */
using ReactiveUI;
using Serilog.Events;
using SharedUi;
using SSLVPNCommon.ApiServices.SettingsApi;
using SSLVPNFrontend.Lang;

namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// The module's advanced settings: debug logs, for the module and the service at once.
/// </summary>
public sealed class SslVpnParametersViewModel(ITranslations translations, ISettingsApiService settingsApiService,
    LogConfigurationService logConfigurationService) : ViewModelBase
{
    private bool _isDebugMode;

    public ITranslations Translations { get; } = translations;

    public bool IsDebugMode
    {
        get => _isDebugMode;
        set
        {
            if (_isDebugMode == value)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _isDebugMode, value);
            _ = logConfigurationService.EnableDebugMode(value);
        }
    }

    public async Task InitAsync()
    {
        var settings = await settingsApiService.GetSettingsAsync();
        // Verbose also counts, because Serilog orders Verbose below Debug.
        _isDebugMode = settings.LogLevel <= LogEventLevel.Debug;
        this.RaisePropertyChanged(nameof(IsDebugMode));
    }
}
