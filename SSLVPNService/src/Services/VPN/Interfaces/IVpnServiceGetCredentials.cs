/*
 * Queue-style store of VPN credentials: callers add entries, await and inspect the head as
 * OpenVpnCredentials, remove it, or clear all with an exception reason.
 */
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNService.Models.Vpn.Configuration;

namespace SSLVPNService.Services.VPN.Interfaces
{
    internal interface IVpnServiceGetCredentials
    {
        Task Enqueue(VpnCredentials credentials);

        Task<MeshTechnicalException> Clear(MeshTechnicalException reason);

        OpenVpnCredentials Peek();

        Task Wait(CancellationToken cancellationToken);

        Task RemoveFirst(CancellationToken cancellationToken);
    }
}
