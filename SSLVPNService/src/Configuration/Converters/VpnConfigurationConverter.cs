/*
 * Chooses the concrete VPN configuration class from the ConnectionType property. Openvpn,
 * BrivavikSso and BrivavikDirect each map to their own class, and any other value throws
 * JsonException. Write mirrors this by testing the runtime type and writes nothing for unknown
 * implementations.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using SSLVPNCommon.Models.Vpn;
using SSLVPNService.Models.Vpn.Configuration;
using SSLVPNService.Models.Vpn.Configuration.Openvpn;
using SSLVPNService.Models.Vpn.Configuration.Brivavik;

namespace SSLVPNService.Configuration.Converters;

public class VpnConfigurationConverter : JsonConverter<IVpnConfiguration>
{
	public override IVpnConfiguration Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		JsonElement rootElement = JsonDocument.ParseValue(ref reader).RootElement;
		// The result is not checked; a missing ConnectionType leaves value as a default
		// JsonElement, which the next call cannot read.
		rootElement.TryGetProperty("ConnectionType", out var value);
		// Whether ConnectionType may be written as a name or as a number depends on the enum
		// converters in options.
		ConnectionType connectionType = JsonSerializer.Deserialize<ConnectionType>(value, options);
		return connectionType switch
		{
			ConnectionType.Openvpn => JsonSerializer.Deserialize<OpenvpnConfiguration>(rootElement.GetRawText(), options), 
			ConnectionType.BrivavikSso => JsonSerializer.Deserialize<BrivavikSsoConfiguration>(rootElement.GetRawText(), options), 
			ConnectionType.BrivavikDirect => JsonSerializer.Deserialize<BrivavikDirectConfiguration>(rootElement.GetRawText(), options), 
			_ => throw new JsonException($"Unhandled connection type: {connectionType}"), 
		};
	}

	public override void Write(Utf8JsonWriter writer, IVpnConfiguration value, JsonSerializerOptions options)
	{
		if (value is OpenvpnConfiguration openvpnConfiguration)
		{
			JsonSerializer.Serialize(writer, openvpnConfiguration, options);
			return;
		}
		if (value is BrivavikDirectConfiguration brivavikDirectConfiguration)
		{
			JsonSerializer.Serialize(writer, brivavikDirectConfiguration, options);
			return;
		}
		if (value is BrivavikSsoConfiguration brivavikSsoConfiguration)
		{
			JsonSerializer.Serialize(writer, brivavikSsoConfiguration, options);
		}
	}
}
