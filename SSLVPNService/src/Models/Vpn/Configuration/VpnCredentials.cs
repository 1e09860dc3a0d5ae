/*
 * Holds the login data for a connection, including an optional one-time code.
 */
using System.Runtime.Serialization;

namespace SSLVPNService.Models.Vpn.Configuration
{
	[DataContract]
	public class VpnCredentials
	{
		public string User { get; set; } = string.Empty;

		public string Password { get; set; }

		public bool OneTimePasswordEnabled { get; set; }

		public string OneTimePassword { get; set; }

		/// <summary>
		/// Clears only the one-time code; the user, password and OTP flag stay.
		/// </summary>
		public void ResetOneTimePassword()
		{
			OneTimePassword = null;
		}
	}
}
