/*
 * Converts text reported by OpenVPN into the state, status description and fatal-error enums used
 * by the service.
 */
using System.Text.RegularExpressions;
using SSLVPNCommon.Models.Vpn;

#pragma warning disable SYSLIB1045
namespace SSLVPNService.Models.Vpn
{
	internal static partial class OpenvpnStatusExtensions
	{
		/// <summary>
		/// Trims and lowercases the text before matching, so " CONNECTED " maps to Connected;
		/// unknown text returns null, and a null string throws.
		/// </summary>
		public static OpenvpnState? ToEnum(this string statusString)
		{
			OpenvpnState? result = null;
			switch (statusString.Trim().ToLower())
			{
				case "connecting":
					result = OpenvpnState.Connecting;
					break;
				case "wait":
					result = OpenvpnState.Wait;
					break;
				case "auth":
					result = OpenvpnState.Authentication;
					break;
				case "get_config":
					result = OpenvpnState.GetConfiguration;
					break;
				case "assign_ip":
					result = OpenvpnState.AssignIp;
					break;
				case "add_routes":
					result = OpenvpnState.AddRoutes;
					break;
				case "resolve":
					result = OpenvpnState.InitDns;
					break;
				case "connected":
					result = OpenvpnState.Connected;
					break;
				case "reconnecting":
					result = OpenvpnState.Reconnecting;
					break;
				case "exiting":
					result = OpenvpnState.Exiting;
					break;
				case "none":
					result = OpenvpnState.None;
					break;
				case "tcp_connect":
					result = OpenvpnState.TcpConnect;
					break;
			}

			return result;
		}

		public static bool IsFatalError(this OpenvpnState status)
		{
			// The unsigned cast makes a single comparison test the range: 13, 14 and 15 pass,
			// while 12 wraps around to a huge value and fails.
			if ((uint)(status - 13) <= 2u)
			{
				return true;
			}

			return false;
		}

		public static OpenvpnStatusDescription ToDescriptionEnum(this string statusDescriptionString)
		{
			// Matching is exact and case-sensitive after trimming; any other text gives None.
			return statusDescriptionString.Trim() switch
			{
				"ping-restart" => OpenvpnStatusDescription.PingRestart,
				"auth-failure" => OpenvpnStatusDescription.AuthenticationFailed,
				"All tap-windows6 adapters on this system are currently in use or disabled." => OpenvpnStatusDescription.AuthenticationFailed,
				_ => OpenvpnStatusDescription.None,
			};
		}

		public static OpenvpnFatalErrorDescription ToFatalErrorDescriptionEnum(this string fatalErrorDescriptionString)
		{
			// The whole trimmed line must match, so extra words before or after the message give
			// None.
			if (AllAdaptersAreInUsed().IsMatch(fatalErrorDescriptionString.Trim()))
			{
				return OpenvpnFatalErrorDescription.NoAvailableTapAdapter;
			}

			return OpenvpnFatalErrorDescription.None;
		}

		/// <summary>
		/// Anchored at both ends, and accepts any of the three adapter kinds named in the pattern.
		/// </summary>
		[GeneratedRegex("^All (tap-windows6|wintun|ovpn-dco) adapters on this system are currently in use or disabled\\.$")]
		private static partial Regex AllAdaptersAreInUsed();
	}
}
