/*
 * Session monitor that also accepts session events posted with a user name.
 */
using SSLVPNCommon.Models.Status;

namespace SSLVPNService.Services.SessionMonitor;

public interface IMacOSSessionMonitor : ISessionMonitor
{
	void PostSessionStateEvent(ESessionEventType sessionEventType, string userName);
}
