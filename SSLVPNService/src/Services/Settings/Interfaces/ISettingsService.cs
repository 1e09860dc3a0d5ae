/*
 * Declares reading the saved settings, getting and setting the Serilog logging level, and applying
 * the saved settings; only reading returns a Result.
 */
using LanguageExt.Common;
using Serilog.Events;
using SSLVPNCommon.Extensions;

namespace SSLVPNService.Services.Settings.Interfaces;

/// <summary>
/// The service's saved settings.
/// </summary>
public interface ISettingsService
{
    Task<Result<SslVpnSettings>> GetSettingsAsync();
    Task SetLoggingLevelAsync(LogEventLevel level);
    LogEventLevel GetLoggingLevel();
    Task ApplySavedSettingsAsync();
}
