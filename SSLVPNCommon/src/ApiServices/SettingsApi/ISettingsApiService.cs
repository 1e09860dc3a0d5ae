/*
 * Settings calls that change the backend's Serilog log level, reporting success, and read current
 * settings.
 */
using System.Threading.Tasks;
using Serilog.Events;
using SSLVPNCommon.Extensions;

namespace SSLVPNCommon.ApiServices.SettingsApi
{
    public interface ISettingsApiService
    {
        Task<bool> SetBackendLogLevelAsync(LogEventLevel level);
        Task<SslVpnSettings> GetSettingsAsync();
    }
}
