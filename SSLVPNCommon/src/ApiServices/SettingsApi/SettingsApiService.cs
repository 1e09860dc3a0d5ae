/*
 * Reads the backend settings and changes the backend log level through the shared HTTP helper. Any
 * error status or unparseable settings body becomes a default settings object.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Serilog.Events;
using SSLVPNCommon.ApiServices.HttpClientHelper;
using SSLVPNCommon.Extensions;
using SSLVPNCommon.Models.Vpn;

namespace SSLVPNCommon.ApiServices.SettingsApi
{
    public class SettingsApiService : ISettingsApiService
    {
        private readonly IHttpClientHelper _httpClientHelper;

        public SettingsApiService(IHttpClientHelper httpClientHelper)
        {
            _httpClientHelper = httpClientHelper;
        }

        public async Task<bool> SetBackendLogLevelAsync(LogEventLevel level)
        {
            // Rejects values cast from integers outside the enum, such as (LogEventLevel)42,
            // before any request is sent.
            if (!Enum.IsDefined(typeof(LogEventLevel), level))
                throw new ArgumentException("Invalid log level", nameof(level));
            // The enum name goes in the query string; for example, Debug gives
            // /settings/loglevel?level=Debug.
            string url = $"/settings/loglevel?level={Uri.EscapeDataString(level.ToString())}";
            using var response = await _httpClientHelper.PostWithoutContent(url);
            return response.IsSuccessStatusCode;
        }

        public async Task<SslVpnSettings> GetSettingsAsync()
        {
            using var res = await _httpClientHelper.Get("/settings");
            if (res.IsSuccessStatusCode)
            {
                var content = await res.Content.ReadAsStringAsync();
                try
                {
                    // Uses default serializer options, so property names must match in exact case.
                    return JsonSerializer.Deserialize<SslVpnSettings>(content)!;
                }
                catch (JsonException)
                {
                    return new SslVpnSettings();
                }
            }

            return new SslVpnSettings();
        }
    }
}
