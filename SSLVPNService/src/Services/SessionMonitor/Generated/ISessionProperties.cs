/*
 * Session D-Bus properties: Name, its change flag, and checks that all properties are set.
 */
using System.Threading.Tasks.Sources;
using Tmds.DBus.Protocol;

namespace SSLVPNService.Services.SessionMonitor.Generated;

internal interface ISessionProperties
{
	string Name { get; }

	bool HasNameChanged { get; }

	bool AreAllPropertiesSet();

	SessionProperties EnsureAllPropertiesSet();
}
