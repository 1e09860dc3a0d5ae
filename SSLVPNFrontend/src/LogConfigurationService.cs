/*
 * Sets log verbosity for the frontend's Serilog configuration and, through the settings API, for
 * the backend service.
 */
using Serilog.Events;
using SharedLogging;
using SSLVPNCommon.ApiServices.SettingsApi;
using System.Threading.Tasks;

namespace SSLVPNFrontend;

public class LogConfigurationService
{
    private readonly LoggerConfigurationHelper _loggerConfigurationHelper;
    private readonly ISettingsApiService _settingsApiService;

    public LogConfigurationService(LoggerConfigurationHelper loggerConfigurationHelper,
        ISettingsApiService settingsApiService)
    {
        _loggerConfigurationHelper = loggerConfigurationHelper;
        _settingsApiService = settingsApiService;
    }

    public async Task EnableDebugMode(bool enable)
    {
        // true selects Debug and false selects Information for both sides.
        await SetAllAppLogLevel(enable ? LogEventLevel.Debug : LogEventLevel.Information);
    }

    private async Task SetAllAppLogLevel(LogEventLevel level)
    {
        // The frontend level changes first and synchronously; if the backend call then throws, the
        // frontend keeps the new level while the backend keeps its old one.
        SetFrontendLogLevel(level);
        await SetBackendLogLevel(level);
    }

    public void SetFrontendLogLevel(LogEventLevel level)
    {
        _loggerConfigurationHelper.SetAllLogsLevels(level);
    }

    private async Task SetBackendLogLevel(LogEventLevel level)
    {
        await _settingsApiService.SetBackendLogLevelAsync(level);
    }
}
