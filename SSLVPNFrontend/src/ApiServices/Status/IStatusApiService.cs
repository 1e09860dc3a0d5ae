/*
 * Client contract for reading the caller's service status and reporting session events.
 */
using SSLVPNCommon.Models.Status;

namespace SSLVPNFrontend.ApiServices.Status;

/// <summary>The service's /status routes.</summary>
internal interface IStatusApiService
{
    Task<ServiceStatus> GetStatus(CancellationToken cancellationToken);

    Task PostSessionStateAsync(ESessionEventType sessionEventType, CancellationToken cancellationToken);
}
