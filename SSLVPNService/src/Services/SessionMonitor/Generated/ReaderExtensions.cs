/*
 * Decodes D-Bus reply bodies for the Seat and Session proxies; the Read_v_ methods first consume
 * the variant's signature and then read the wrapped value.
 */
using Tmds.DBus.Protocol;

namespace SSLVPNService.Services.SessionMonitor.Generated;

internal static class ReaderExtensions
{
    public static (string, ObjectPath) Read_v_rsoz(Message message)
    {
        var reader = message.GetBodyReader();
        reader.ReadSignature("(so)"u8);
        return Read_rsoz(ref reader);
    }

    public static string Read_v_s(Message message)
    {
        var reader = message.GetBodyReader();
        reader.ReadSignature("s"u8);
        return reader.ReadString();
    }

    /// <summary>
    /// Reads a string followed by an object path, in that order.
    /// </summary>
    public static (string, ObjectPath) Read_rsoz(this ref Reader reader)
    {
        return (reader.ReadString(), reader.ReadObjectPath());
    }
}
