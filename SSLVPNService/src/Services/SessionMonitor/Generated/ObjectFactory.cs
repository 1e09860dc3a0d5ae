/*
 * Extension methods that create logind Seat and Session proxies at a given object path, sharing
 * the service's connection and bus name.
 */
using Tmds.DBus.Protocol;

namespace SSLVPNService.Services.SessionMonitor.Generated;

internal static class ObjectFactory
{
    public static Seat CreateSeat(this DBusService service, ObjectPath path)
        => new Seat(service.Connection, service.Name, path);

    public static Session CreateSession(this DBusService service, ObjectPath path)
        => new Session(service.Connection, service.Name, path);
}
