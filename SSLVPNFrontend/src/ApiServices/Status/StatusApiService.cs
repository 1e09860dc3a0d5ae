/*
 * Wraps two backend status endpoints behind the injected HTTP helper. GetStatus sends a GET to
 * /status and turns the JSON body into a ServiceStatus. PostSessionStateAsync checks a session
 * event value and then posts it to the same path as a query-string parameter, with no body.
 */
using SSLVPNCommon.ApiServices.HttpClientHelper;
using SSLVPNCommon.Models.Status;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SSLVPNFrontend.ApiServices.Status;

internal sealed class StatusApiService : IStatusApiService
{
    private IHttpClientHelper m_httpClientHelper;

    public StatusApiService(IHttpClientHelper httpClientHelper)
    {
        m_httpClientHelper = httpClientHelper;
    }

    /// <summary>
    /// One instance is shared by all calls, and case-insensitive matching lets camelCase JSON names
    /// bind to the PascalCase model properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    public async Task<ServiceStatus> GetStatus(CancellationToken cancellationToken)
    {
        // A non-success status code throws before the body is read, and the response is disposed
        // when the method exits.
        using var response = (await m_httpClientHelper.Get("/status", cancellationToken)).EnsureSuccessStatusCode();

        return JsonSerializer.Deserialize<ServiceStatus>(await response.Content.ReadAsStringAsync(cancellationToken), JsonSerializerOptions)
            ?? throw new Exception("Unable to get backend status");
    }

    public async Task PostSessionStateAsync(ESessionEventType sessionEventType, CancellationToken cancellationToken)
    {
        // Rejects integers cast to the enum that name no member, for example
        // (ESessionEventType)999, so only named members reach the query string.
        if (!Enum.IsDefined(typeof(ESessionEventType), sessionEventType))
        {
            throw new ArgumentException("Invalid system event type", nameof(sessionEventType));
        }

        await m_httpClientHelper.PostWithoutContent("/status?sessionEvent=" + Uri.EscapeDataString(sessionEventType.ToString()), cancellationToken);
    }
}
