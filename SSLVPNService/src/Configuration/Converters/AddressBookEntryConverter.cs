/*
 * Reads an address book entry by probing which properties the JSON object has. OvpnFilePath or
 * OvpnFileContent selects OpenVpnEntry, a Login property selects BrivavikEntry, and any other
 * object becomes a BrivavikSsoEntry. Both Brivavik kinds then have Address and Port replaced by
 * the values that AddressEntryFromIxdator.FromIxdator returns. Write serializes by concrete type
 * and writes nothing for other implementations.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNService.Models.AddressBook.OldAddressBook;

namespace SSLVPNService.Configuration.Converters;

public class AddressBookEntryConverter : JsonConverter<IAddressBookEntry>
{
	public override IAddressBookEntry Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		using JsonDocument document = JsonDocument.ParseValue(ref reader);
		// The whole object is buffered so its properties can be probed before a type is chosen;
		// each branch then deserializes the raw text with the same options. TryGetProperty matches
		// names case-sensitively, so "login" does not select BrivavikEntry.
		JsonElement rootElement = document.RootElement;
		// This check must stay first, so an entry with OpenVPN data is never read as an BRIVAVIK entry
		// even if it also has Login.
		if (rootElement.TryGetProperty("OvpnFilePath", out var _) || rootElement.TryGetProperty("OvpnFileContent", out var _))
		{
			return JsonSerializer.Deserialize<OpenVpnEntry>(rootElement.GetRawText(), options);
		}
		if (rootElement.TryGetProperty("Login", out var _))
		{
			BrivavikEntry brivavikEntry = JsonSerializer.Deserialize<BrivavikEntry>(rootElement.GetRawText(), options);
			if (brivavikEntry != null)
			{
				AddressEntryFromIxdator ixdatorAddress = AddressEntryFromIxdator.FromIxdator(brivavikEntry.Address, brivavikEntry.Port);
				brivavikEntry.Address = ixdatorAddress.Address;
				brivavikEntry.Port = ixdatorAddress.Port;
			}
			return brivavikEntry;
		}
		// Fallback: an object with neither OpenVPN properties nor Login, even an empty object, is
		// read as an SSO entry.
		BrivavikSsoEntry brivavikSsoEntry = JsonSerializer.Deserialize<BrivavikSsoEntry>(rootElement.GetRawText(), options);
		if (brivavikSsoEntry != null)
		{
			AddressEntryFromIxdator ixdatorAddress = AddressEntryFromIxdator.FromIxdator(brivavikSsoEntry.Address, brivavikSsoEntry.Port);
			brivavikSsoEntry.Address = ixdatorAddress.Address;
			brivavikSsoEntry.Port = ixdatorAddress.Port;
		}
		return brivavikSsoEntry;
	}

	public override void Write(Utf8JsonWriter writer, IAddressBookEntry value, JsonSerializerOptions options)
	{
		// Passing the concrete type makes the serializer write that type's own properties, not
		// only the interface's.
		if (value is OpenVpnEntry openVpnEntry)
		{
			JsonSerializer.Serialize(writer, openVpnEntry, options);
			return;
		}
		if (value is BrivavikEntry brivavikEntry)
		{
			JsonSerializer.Serialize(writer, brivavikEntry, options);
			return;
		}
		if (value is BrivavikSsoEntry brivavikSsoEntry)
		{
			JsonSerializer.Serialize(writer, brivavikSsoEntry, options);
		}
	}
}
