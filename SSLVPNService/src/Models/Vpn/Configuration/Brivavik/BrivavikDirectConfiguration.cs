/*
 * Holds the settings for a direct Brivavik connection, with Clone for copying and IsEqual for
 * matching against another configuration.
 */
using System;
using System.Runtime.Serialization;
using SSLVPNCommon.Models.Vpn;

namespace SSLVPNService.Models.Vpn.Configuration.Brivavik
{
	[DataContract]
	public class BrivavikDirectConfiguration : IBrivavikConfiguration, IVpnConfiguration
	{
		public string Address { get; set; }

		public ushort Port { get; set; } = 443;

		public string CertHash { get; set; }

		public string ConfigPath { get; set; }

		public VpnCredentials Credentials { get; set; }

		public TimeSpan? WatchdogDuration { get; set; }

		public int? Id { get; set; }

		public ConnectionType? ConnectionType { get; set; } = SSLVPNCommon.Models.Vpn.ConnectionType.Direct;

		public string AddressBookPassword { get; set; }

		/// <summary>
		/// Credentials is a class, so the copy shares the same VpnCredentials object with the
		/// source.
		/// </summary>
		public IVpnConfiguration Clone()
		{
			return new BrivavikDirectConfiguration
			{
				Address = Address,
				Port = Port,
				CertHash = CertHash,
				Credentials = Credentials,
				Id = Id,
				ConnectionType = ConnectionType,
				ConfigPath = ConfigPath,
				WatchdogDuration = WatchdogDuration
			};
		}

		/// <summary>
		/// Matches only another direct configuration with the same Id, Address ignoring case, and
		/// Port; "HOST" and "host" on the same port and Id are equal.
		/// </summary>
		public bool IsEqual(IVpnConfiguration configuration)
		{
			if (configuration is BrivavikDirectConfiguration brivavikDirectConfiguration && Id == brivavikDirectConfiguration.Id && string.Equals(Address, brivavikDirectConfiguration.Address, StringComparison.OrdinalIgnoreCase))
			{
				return Port == brivavikDirectConfiguration.Port;
			}

			return false;
		}
	}
}
