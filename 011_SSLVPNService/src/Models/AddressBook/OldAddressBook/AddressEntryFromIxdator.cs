using System.Globalization;

namespace SSLVPNService.Models.AddressBook.OldAddressBook
{
	public class AddressEntryFromIxdator
	{
		public required string Address { get; set; }

		public ushort Port { get; set; } = 443;

		/// <summary>
		/// Cuts at the first colon. "host:8443" gives host and 8443; "host:" or "host:x" give host
		/// and the default port. The host is trimmed but the port text is not.
		/// </summary>
		public static AddressEntryFromIxdator FromIxdator(string ixdatorAddress, ushort defaultPort)
		{
			ushort result = defaultPort;
			string text = ixdatorAddress;
			int num = ixdatorAddress.IndexOf(':');
			if (num != -1)
			{
				text = ixdatorAddress.Substring(0, num);
				if (num < ixdatorAddress.Length && !ushort.TryParse(ixdatorAddress.Substring(num + 1),
					    CultureInfo.InvariantCulture, out result))
				{
					result = defaultPort;
				}
			}

			return new AddressEntryFromIxdator
			{
				Port = result,
				Address = text.Trim()
			};
		}
	}
}
