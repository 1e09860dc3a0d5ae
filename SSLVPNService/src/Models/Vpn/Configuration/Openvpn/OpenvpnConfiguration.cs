/*
 * Holds an OpenVPN connection, given by a config file path and/or inline file content, with Clone
 * for copying and IsEqual for matching.
 */
using System;
using System.Runtime.Serialization;
using SSLVPNCommon.Models.Vpn;

namespace SSLVPNService.Models.Vpn.Configuration.Openvpn
{
	[DataContract]
	public class OpenvpnConfiguration : IVpnConfiguration
	{
		public string ConfigPath { get; set; }

		public string ConfigFileContent { get; set; }

		public VpnCredentials Credentials { get; set; }

		public TimeSpan? WatchdogDuration { get; set; }

		public int? Id { get; set; }

		public ConnectionType? ConnectionType { get; set; } = SSLVPNCommon.Models.Vpn.ConnectionType.OpenVPN;

		public string AddressBookPassword { get; set; }

		/// <summary>
		/// The copy shares the same VpnCredentials instance as the source.
		/// </summary>
		public IVpnConfiguration Clone()
		{
			return new OpenvpnConfiguration
			{
				ConfigPath = ConfigPath,
				ConfigFileContent = ConfigFileContent,
				Credentials = Credentials,
				WatchdogDuration = WatchdogDuration,
				Id = Id,
				ConnectionType = ConnectionType
			};
		}

		/// <summary>
		/// Requires the same Id and ConfigPath; a null path and an empty path count as equal. When
		/// either side has content, the contents must match ordinally; when both are empty or null,
		/// the configurations are equal.
		/// </summary>
		public bool IsEqual(IVpnConfiguration configuration)
		{
			if (configuration is OpenvpnConfiguration openvpnConfiguration && Id == openvpnConfiguration.Id && (string.IsNullOrEmpty(ConfigPath) && string.IsNullOrEmpty(openvpnConfiguration.ConfigPath) || string.Equals(ConfigPath, openvpnConfiguration.ConfigPath, StringComparison.Ordinal)))
			{
				if (!string.IsNullOrEmpty(ConfigFileContent) || !string.IsNullOrEmpty(openvpnConfiguration.ConfigFileContent))
				{
					return string.Equals(ConfigFileContent, openvpnConfiguration.ConfigFileContent, StringComparison.Ordinal);
				}

				return true;
			}

			return false;
		}
	}
}
