/*
 * Splits an old-format address string into host and port, falling back to a default port when
 * there is no usable port.
 */
using System.Globalization;

namespace SSLVPNService.Models.AddressBook.OldAddressBook
{
	public class AddressEntryFromIxdator
	{
		public required string Address { get; set; }

		public ushort Port { get; set; } = 443;

		public static AddressEntryFromIxdator FromIxdator(string ixdatorAddress, ushort defaultPort)
		{
			ushort port = defaultPort;
			string host = ixdatorAddress;
			int colonIndex = ixdatorAddress.IndexOf(':');
			if (colonIndex != -1)
			{
				host = ixdatorAddress.Substring(0, colonIndex);
				// TryParse leaves port at 0 when it fails, hence the reset: "host:" or
				// "host:70000" both end with defaultPort.
				if (colonIndex < ixdatorAddress.Length && !ushort.TryParse(ixdatorAddress.Substring(colonIndex + 1),
					    CultureInfo.InvariantCulture, out port))
				{
					port = defaultPort;
				}
			}

			// Only the host is trimmed, and it is split at the first colon only.
			return new AddressEntryFromIxdator
			{
				Port = port,
				Address = host.Trim()
			};
		}
	}
}
