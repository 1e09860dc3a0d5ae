/*
 * Client-side proxy for the logind Seat D-Bus interface, plus the container for its decoded
 * properties. Seat builds Get and GetAll calls on org.freedesktop.DBus.Properties and subscribes
 * to property-change signals, and SeatProperties.ReadFrom or ReaderExtensions parses each reply
 * body. SeatProperties records in the __set bitmask which properties arrived, and in __invalidated
 * which were only named as invalidated, using one bit per known property. GetAll replies must
 * contain every known property, while change signals may carry any subset.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace SSLVPNService.Services.SessionMonitor.Generated;

internal sealed class SeatProperties : ISeatProperties
{
    private enum SeatProperty
    {
        UnknownProperty,
        ActiveSession,
    }

    private uint __set;
    private uint __invalidated;

    private static uint Flag(SeatProperty property)
    {
        // ActiveSession (1) maps to 1u << 0 = 0x1 and UnknownProperty (0) maps to 0, so an unknown
        // name never sets or matches a bit.
        return property == default ? default : 1u << ((int)property - 1);
    }

    public SeatProperties()
    { }

    /// <summary>
    /// Lets CreateUninitialized build an instance before the required ActiveSession has a value;
    /// the bool parameter only tells this overload apart.
    /// </summary>
    [SetsRequiredMembers]
    private SeatProperties(bool c)
    { }

    private void EnsureSet(SeatProperty property) { if (!HasFlag(__set, property)) throw new System.InvalidOperationException("Property is not set."); }

    /// <summary>
    /// Holds one bit per known property; with only ActiveSession it is 0x1, and it has to include a
    /// new bit if a property is added to the enum.
    /// </summary>
    private const uint PropertiesAllSet = 0x1;
    private System.ValueTuple<string, ObjectPath> _activeSession;
    /// <summary>
    /// The setter records the property's bit and the getter throws InvalidOperationException if it
    /// was never set, while the ISeatProperties view below returns null instead.
    /// </summary>
    public required (string, ObjectPath) ActiveSession { get { EnsureSet(SeatProperty.ActiveSession); return _activeSession; } set { _activeSession = value; __set |= Flag(SeatProperty.ActiveSession); } }

    (string, ObjectPath)? ISeatProperties.ActiveSession => IsSet(SeatProperty.ActiveSession) ? _activeSession : null;

    /// <summary>
    /// True when a new value arrived or when the property was listed as invalidated without a
    /// value.
    /// </summary>
    bool ISeatProperties.HasActiveSessionChanged => IsSet(SeatProperty.ActiveSession) || IsInvalidated(SeatProperty.ActiveSession);

    SeatProperties ISeatProperties.EnsureAllPropertiesSet()
    {
        EnsureAllPropertiesSet();
        return this;
    }

    public static SeatProperties CreateUninitialized() => new(false);
    private bool HasFlag(uint flags, SeatProperty property) => property != default && (flags & Flag(property)) != 0;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static SeatProperty ParsePropertyName(string propertyName) => propertyName switch
    {
        "ActiveSession" => SeatProperty.ActiveSession,
        _ => SeatProperty.UnknownProperty
    };
    private bool IsSet(SeatProperty property) => HasFlag(__set, property);
    private bool IsInvalidated(SeatProperty property) => HasFlag(__invalidated, property);
    private void SetInvalidated(SeatProperty property) { if (property != default) __invalidated |= Flag(property); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void SetInvalidated(string propertyName) => SetInvalidated(ParsePropertyName(propertyName));

    /// <summary>
    /// Requires exact equality, so every known property must be present.
    /// </summary>
    public bool AreAllPropertiesSet() => __set == PropertiesAllSet;

    public void EnsureAllPropertiesSet()
    {
        if (!AreAllPropertiesSet())
            throw new DBusUnexpectedValueException($"Not all properties have been set (0x{__set:x}).");
    }

    /// <summary>
    /// Reads the a{sv} dictionary of a GetAll reply or a PropertiesChanged signal; withInvalidated
    /// also reads the trailing array of invalidated names that such signals carry.
    /// </summary>
    public static ISeatProperties ReadFrom(ref Reader reader, bool withInvalidated)
    {
        var properties = SeatProperties.CreateUninitialized();

        var propertyCount = reader.ReadArrayStart(DBusType.Struct);
        while (reader.HasNext(propertyCount))
        {
            var propertyName = reader.ReadString();
            // Unknown properties are skipped with ReadVariantValue so the reader stays aligned on
            // the next entry.
            if (propertyName == "ActiveSession")
            {
                // The variant's signature is consumed before the (so) struct value itself.
                reader.ReadSignature("(so)"u8);
                properties.ActiveSession = ReaderExtensions.Read_rsoz(ref reader);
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
                // An unrecognised invalidated name adds no bit.
                properties.__invalidated |= invalidatedPropertyName == "ActiveSession" ? Flag(SeatProperty.ActiveSession) : 0;
            }
        }
        return properties;
    }
}

internal sealed class Seat : DBusObject
{
    public const string DBusInterfaceName = "org.freedesktop.login1.Seat";

    public Seat(DBusConnection connection, string destination, ObjectPath path)
        : base(connection, destination, path)
    { }

    /// <summary>
    /// Fetches only ActiveSession with one Get call; the reply is a variant holding a (string,
    /// object path) struct.
    /// </summary>
    public Task<(string, ObjectPath)> GetActiveSessionAsync() => Connection.CallMethodAsync(CreateGetPropertyMessage("ActiveSession"), (Message m, object? s) => ReaderExtensions.Read_v_rsoz(m), this);

    public async Task<ISeatProperties> GetPropertiesAsync()
    {
        var properties = await Connection.CallMethodAsync(CreateGetAllPropertiesMessage(), (Message m, object? s) => ReadProperties(m), this).ConfigureAwait(false);
        // Throws DBusUnexpectedValueException if the reply lacked ActiveSession.
        properties.EnsureAllPropertiesSet();
        return properties;
    }

    /// <summary>
    /// The handler receives only what changed, so it should check HasActiveSessionChanged before
    /// reading ActiveSession.
    /// </summary>
    public ValueTask<IDisposable> WatchPropertiesChangedAsync(Action<Exception?, ISeatProperties> handler, bool emitOnCapturedContext = true, ObserverFlags flags = ObserverFlags.None)
        => Connection.WatchPropertiesChangedAsync(Destination, Path, DBusInterfaceName, (Message m, object? s) => ReadPropertiesChanged(m), handler, this, emitOnCapturedContext, flags);

    private MessageBuffer CreateGetPropertyMessage(string property)
    {
        var writer = Connection.GetMessageWriter();
        // Properties.Get takes the interface name and the property name, hence the signature ss.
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

    internal static ISeatProperties ReadProperties(Message message)
    {
        var reader = message.GetBodyReader();
        return SeatProperties.ReadFrom(ref reader, false);
    }

    internal static ISeatProperties ReadPropertiesChanged(Message message)
    {
        var reader = message.GetBodyReader();
        // The signal body starts with the interface name, which is skipped before the dictionary.
        reader.ReadString();
        return SeatProperties.ReadFrom(ref reader, true);
    }
}
