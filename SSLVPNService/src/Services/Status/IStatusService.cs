/*
 * Reports service status and records address book update times, per user host.
 */
using SSLVPNCommon.Models.Status;

namespace SSLVPNService.Services.Status
{
    public interface IStatusService
    {
        ServiceStatus GetStatus(string userHost);

        void SetAddressBookUpdateTime(string userHost);
    }
}
