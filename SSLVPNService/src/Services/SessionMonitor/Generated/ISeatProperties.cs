/*
 * Seat D-Bus properties: the active session as a string and object path, a change flag, and
 * completeness checks.
 */
using System.Threading.Tasks.Sources;
using Tmds.DBus.Protocol;

namespace SSLVPNService.Services.SessionMonitor.Generated;

internal interface ISeatProperties
{
	(string, ObjectPath)? ActiveSession { get; }

	bool HasActiveSessionChanged { get; }

	bool AreAllPropertiesSet();

	SeatProperties EnsureAllPropertiesSet();
}
