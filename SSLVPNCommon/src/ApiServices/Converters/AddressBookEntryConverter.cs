/*
 * Picks the concrete address book entry class for a JSON object from the property names it
 * carries, then lets the serializer handle that class. Writing goes the other way: it matches the
 * runtime type and serializes the value as that type. The nested calls target concrete classes
 * rather than the interface, so they do not re-enter this converter even when it is registered in
 * the same options.
 */
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SSLVPNCommon.ApiServices.Converters
{
    public class AddressBookEntryConverter : JsonConverter<IAddressBookEntry>
    {
        public override IAddressBookEntry? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // ParseValue consumes the whole object from the reader, as a converter must, and each
            // branch then deserializes from a raw text copy of it.
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;

            // Détection basée sur les propriétés existantes
            bool isOpenVpn = root.EnumerateObject().Any(property => 
                string.Equals(property.Name, "OvpnFilePath", StringComparison.OrdinalIgnoreCase));

            bool hasLogin = root.EnumerateObject().Any(property =>
                string.Equals(property.Name, "Login", StringComparison.OrdinalIgnoreCase));

            // OvpnFilePath is checked first, so an object holding both OvpnFilePath and Login
            // becomes an OpenVpnEntry; names match in any letter case.
            if (isOpenVpn)
            {
                return JsonSerializer.Deserialize<OpenVpnEntry>(root.GetRawText(), options);
            }
            else
            {
                // With neither property, for example an object holding only Address and Port, the
                // entry is read as a BrivavikSsoEntry.
                if (!hasLogin)
                {
                    return JsonSerializer.Deserialize<BrivavikSsoEntry>(root.GetRawText(), options);
                }
                return JsonSerializer.Deserialize<BrivavikEntry>(root.GetRawText(), options);
            }
        }

        public override void Write(Utf8JsonWriter writer, IAddressBookEntry value, JsonSerializerOptions options)
        {
            if (value is OpenVpnEntry ovpn)
            {
                JsonSerializer.Serialize(writer, ovpn, options);
            }
            else if (value is BrivavikEntry brivavik)
            {
                JsonSerializer.Serialize(writer, brivavik, options);
            }
            else if (value is BrivavikSsoEntry brivavikSso)
            {
                JsonSerializer.Serialize(writer, brivavikSso, options);
            }
        }
    }
}
