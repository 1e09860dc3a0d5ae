/*
 * Proxy for the logind Session D-Bus interface and holder of its decoded Name property. Session
 * sends Properties.Get and GetAll requests and watches PropertiesChanged signals, and each reply
 * body goes through SessionProperties.ReadFrom or ReaderExtensions.Read_v_s. SessionProperties
 * keeps a presence bitmask (__set) and an invalidation bitmask (__invalidated), so callers can
 * tell a received value from one that was only announced as changed. A full GetAll result must
 * contain Name; change signals need not.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace SSLVPNService.Services.SessionMonitor.Generated;

internal sealed class SessionProperties : ISessionProperties
{
    private enum SessionProperty
    {
        /// <summary>
        /// Zero is the marker for unrecognised names and has no bit.
        /// </summary>
        UnknownProperty,
        Name,
    }

    private uint __set;
    private uint __invalidated;

    private static uint Flag(SessionProperty property)
    {
        // Name (1) becomes 1u << 0 = 0x1, and a second property would take 0x2.
        return property == default ? default : 1u << ((int)property - 1);
    }

    public SessionProperties()
    { }

    /// <summary>
    /// Marks this constructor as satisfying the required Name, so CreateUninitialized can start
    /// empty and fill Name while parsing.
    /// </summary>
    [SetsRequiredMembers]
    private SessionProperties(bool c)
    { }

    private void EnsureSet(SessionProperty property) { if (!HasFlag(__set, property)) throw new System.InvalidOperationException("Property is not set."); }

    /// <summary>
    /// Bitmask of all known properties; Name is the only one, so the value is 0x1.
    /// </summary>
    private const uint PropertiesAllSet = 0x1;
    private string _name;
    /// <summary>
    /// Reading Name before it was received throws, while the interface view below yields null
    /// instead.
    /// </summary>
    public required string Name { get { EnsureSet(SessionProperty.Name); return _name; } set { _name = value; __set |= Flag(SessionProperty.Name); } }

    string? ISessionProperties.Name => IsSet(SessionProperty.Name) ? _name : null;

    /// <summary>
    /// Also true when the signal listed Name as invalidated and sent no value, in which case Name
    /// itself is still unset.
    /// </summary>
    bool ISessionProperties.HasNameChanged => IsSet(SessionProperty.Name) || IsInvalidated(SessionProperty.Name);

    SessionProperties ISessionProperties.EnsureAllPropertiesSet()
    {
        EnsureAllPropertiesSet();
        return this;
    }

    public static SessionProperties CreateUninitialized() => new(false);
    /// <summary>
    /// UnknownProperty never counts as set, whatever the flags.
    /// </summary>
    private bool HasFlag(uint flags, SessionProperty property) => property != default && (flags & Flag(property)) != 0;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static SessionProperty ParsePropertyName(string propertyName) => propertyName switch
    {
        "Name" => SessionProperty.Name,
        _ => SessionProperty.UnknownProperty
    };
    private bool IsSet(SessionProperty property) => HasFlag(__set, property);
    private bool IsInvalidated(SessionProperty property) => HasFlag(__invalidated, property);
    private void SetInvalidated(SessionProperty property) { if (property != default) __invalidated |= Flag(property); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void SetInvalidated(string propertyName) => SetInvalidated(ParsePropertyName(propertyName));

    /// <summary>
    /// Exact match against the all-set mask.
    /// </summary>
    public bool AreAllPropertiesSet() => __set == PropertiesAllSet;

    public void EnsureAllPropertiesSet()
    {
        if (!AreAllPropertiesSet())
            throw new DBusUnexpectedValueException($"Not all properties have been set (0x{__set:x}).");
    }

    /// <summary>
    /// Walks the property dictionary and then, for PropertiesChanged signals, the array of
    /// invalidated names; properties other than Name are consumed as opaque variants to keep the
    /// reader in step.
    /// </summary>
    public static ISessionProperties ReadFrom(ref Reader reader, bool withInvalidated)
    {
        var properties = SessionProperties.CreateUninitialized();

        var propertyCount = reader.ReadArrayStart(DBusType.Struct);
        while (reader.HasNext(propertyCount))
        {
            var propertyName = reader.ReadString();
            if (propertyName == "Name")
            {
                // Name's variant must carry signature s, and the string follows it.
                reader.ReadSignature("s"u8);
                properties.Name = reader.ReadString();
            }
            else
                reader.ReadVariantValue();
        }

        if (withInvalidated)
        {
            var invalidatedCount = reader.ReadArrayStart(DBusType.String);
            while (reader.HasNext(invalidatedCount))
            {
                var invalidatedPropertyName = reader.ReadString();
                // Only Name contributes a bit; other invalidated names are dropped.
                properties.__invalidated |= invalidatedPropertyName == "Name" ? Flag(SessionProperty.Name) : 0;
            }
        }
        return properties;
    }
}

internal sealed class Session : DBusObject
{
    public const string DBusInterfaceName = "org.freedesktop.login1.Session";

    public Session(DBusConnection connection, string destination, ObjectPath path)
        : base(connection, destination, path)
    { }

    /// <summary>
    /// A Get for a single property; Read_v_s unwraps the string from the variant reply.
    /// </summary>
    public Task<string> GetNameAsync() => Connection.CallMethodAsync(CreateGetPropertyMessage("Name"), (Message m, object? s) => ReaderExtensions.Read_v_s(m), this);

    public async Task<ISessionProperties> GetPropertiesAsync()
    {
        var properties = await Connection.CallMethodAsync(CreateGetAllPropertiesMessage(), (Message m, object? s) => ReadProperties(m), this).ConfigureAwait(false);
        // A GetAll reply without Name fails here with DBusUnexpectedValueException.
        properties.EnsureAllPropertiesSet();
        return properties;
    }

    /// <summary>
    /// Handlers get partial property sets, and HasNameChanged tells whether Name is involved.
    /// </summary>
    public ValueTask<IDisposable> WatchPropertiesChangedAsync(Action<Exception?, ISessionProperties> handler, bool emitOnCapturedContext = true, ObserverFlags flags = ObserverFlags.None)
        => Connection.WatchPropertiesChangedAsync(Destination, Path, DBusInterfaceName, (Message m, object? s) => ReadPropertiesChanged(m), handler, this, emitOnCapturedContext, flags);

    private MessageBuffer CreateGetPropertyMessage(string property)
    {
        var writer = Connection.GetMessageWriter();
        // Calls Get on the standard Properties interface, with this interface's name and the
        // property name as arguments.
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: "org.freedesktop.DBus.Properties",
            signature: "ss",
            member: "Get");
        writer.WriteString(DBusInterfaceName);
        writer.WriteString(property);
        return writer.CreateMessage();
    }

    private MessageBuffer CreateGetAllPropertiesMessage()
    {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: "org.freedesktop.DBus.Properties",
            signature: "s",
            member: "GetAll");
        writer.WriteString(DBusInterfaceName);
        return writer.CreateMessage();
    }

    internal static ISessionProperties ReadProperties(Message message)
    {
        var reader = message.GetBodyReader();
        return SessionProperties.ReadFrom(ref reader, false);
    }

    internal static ISessionProperties ReadPropertiesChanged(Message message)
    {
        var reader = message.GetBodyReader();
        // Skips the interface-name string that opens a PropertiesChanged body.
        reader.ReadString();
        return SessionProperties.ReadFrom(ref reader, true);
    }
}
