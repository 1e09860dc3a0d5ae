/*
 * Holds the settings for an SSO Brivavik connection, with Clone for copying and IsEqual for
 * matching against another configuration.
 */
using System;
using System.Runtime.Serialization;
using SSLVPNCommon.Models.Vpn;

namespace SSLVPNService.Models.Vpn.Configuration.Brivavik
{
	[DataContract]
	public sealed class BrivavikSsoConfiguration : IBrivavikConfiguration, IVpnConfiguration
	{
		public string Address { get; set; }

		public ushort Port { get; set; } = 443;

		public string CertHash { get; set; }

		public ConnectionType? ConnectionType { get; set; } = SSLVPNCommon.Models.Vpn.ConnectionType.Sso;

		public string ConfigPath { get; set; }

		public VpnCredentials Credentials { get; set; }

		public TimeSpan? WatchdogDuration { get; set; }

		public int? Id { get; set; }

		public string AddressBookPassword { get; set; }

		/// <summary>
		/// The copy shares the same VpnCredentials object, since that type is a class.
		/// </summary>
		public IVpnConfiguration Clone()
		{
			return new BrivavikSsoConfiguration
			{
				Address = Address,
				Port = Port,
				CertHash = CertHash,
				ConnectionType = ConnectionType,
				ConfigPath = ConfigPath,
				Credentials = Credentials,
				WatchdogDuration = WatchdogDuration,
				Id = Id
			};
		}

		/// <summary>
		/// An SSO configuration never equals a direct one even with identical values, because the
		/// type check comes first.
		/// </summary>
		public bool IsEqual(IVpnConfiguration configuration)
		{
			if (configuration is BrivavikSsoConfiguration brivavikSsoConfiguration && Id == brivavikSsoConfiguration.Id && string.Equals(Address, brivavikSsoConfiguration.Address, StringComparison.OrdinalIgnoreCase))
			{
				return Port == brivavikSsoConfiguration.Port;
			}

			return false;
		}
	}
}
