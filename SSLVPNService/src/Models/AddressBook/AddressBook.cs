/*
 * Holds saved VPN entries as a sequence of IAddressBookEntry values, together with
 * password-encryption settings, and reads and writes them as JSON through one shared serializer
 * setup. The Entries sequence is replaced rather than changed in place: adding appends, removing
 * filters and updating swaps by Id. The entry objects themselves are kept, so flags set on them
 * stay set. Ids are the smallest free non-negative integers, so a removed Id is reused. Loading
 * from JSON checks each entry and fills in missing names, while FromIxdator builds a book from the
 * older XML model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNService.Configuration.Converters;
using SSLVPNService.Models.AddressBook.OldAddressBook;

namespace SSLVPNService.Models.AddressBook
{
	public class AddressBook
	{
		/// <summary>
		/// The converter lets System.Text.Json read and write IAddressBookEntry, which is an
		/// interface type; every JSON method here uses these options.
		/// </summary>
		private static readonly JsonSerializerOptions JsonSerializerOptions = new JsonSerializerOptions
		{
			Converters = { new AddressBookEntryConverter() }
		};

		public ulong? EncryptedPasswordSalt { get; set; }

		public bool EncryptedPassword { get; set; } = true;

		public IEnumerable<IAddressBookEntry> Entries { get; set; } = Array.Empty<IAddressBookEntry>();

		/// <summary>
		/// JSON deserialization also runs this constructor, and any salt in the JSON then
		/// overwrites the random one.
		/// </summary>
		public AddressBook()
		{
			GeneratePasswordSalt();
		}

		public IAddressBookEntry AddEntry(IAddressBookEntry entry)
		{
			// Any Id the caller set is replaced; the entry is not yet in Entries, so its old Id
			// cannot block reuse.
			entry.Id = GetNextId();
			// Adding an auto-mount entry clears the flag on every existing entry, so the new one
			// is the only auto-mount entry.
			if (entry.AutoMount)
			{
				RemoveAutoMountOnExistingEntry();
			}

			Entries = Entries.Append(entry);
			return entry;
		}

		public void RemoveEntry(int id)
		{
			// An unknown id leaves the contents unchanged; the freed Id becomes available to
			// GetNextId again.
			Entries = Entries.Where(e => e.Id != id);
		}

		public static async Task<AddressBook> FromJsonAsync(Stream stream)
		{
			// The stream must be seekable; rewinding lets a stream that was already read or
			// written be parsed from its start.
			stream.Seek(0L, SeekOrigin.Begin);
			AddressBook addressBook = await JsonSerializer.DeserializeAsync<AddressBook>(stream, JsonSerializerOptions);
			// A JSON null yields a null book; an invalid entry throws InvalidDataException out of
			// this method.
			addressBook?.Entries.ToList().ForEach(SetEntryDefaults);
			return addressBook;
		}

		/// <summary>
		/// Brivavik entries need an Address, and their Name falls back to it; OpenVPN entries need
		/// a Name or a file, e.g. "configs/office.ovpn" gives the Name "office"; other entry types
		/// pass unchanged.
		/// </summary>
		private static void SetEntryDefaults(IAddressBookEntry entry)
		{
			switch (entry)
			{
				case BrivavikEntry brivavikEntry:
					if (string.IsNullOrEmpty(brivavikEntry.Address))
					{
						throw new InvalidDataException("Address is required");
					}

					if (string.IsNullOrEmpty(brivavikEntry.Name))
					{
						brivavikEntry.Name = brivavikEntry.Address;
					}

					break;
				case OpenVpnEntry openVpnEntry:
					if (string.IsNullOrEmpty(openVpnEntry.Name) && string.IsNullOrEmpty(openVpnEntry.OvpnFilePath))
					{
						throw new InvalidDataException("Name or ovpn file is required");
					}

					if (string.IsNullOrEmpty(openVpnEntry.Name))
					{
						openVpnEntry.Name = Path.GetFileNameWithoutExtension(openVpnEntry.OvpnFilePath);
					}

					break;
			}
		}

		public static async Task ToJsonAsync(AddressBook addressBook, Stream stream)
		{
			await JsonSerializer.SerializeAsync(stream, addressBook, JsonSerializerOptions);
		}

		public static AddressBook FromIxdator(Ixdator ixdator)
		{
			// Clients with no address are dropped before numbering, so Ids are 0, 1, 2… over the
			// kept clients only. The entries are built once, so later flag changes stay on them.
			IEnumerable<Client> source = ixdator.Clients.Where(c => !string.IsNullOrEmpty(c.Address));
			return new AddressBook
			{
				Entries = source.Select((c, index) =>
				{
					// For an address "host:8443" with no name, Name is "host:8443", Address is
					// "host" and Port is 8443; without a colon, Port is 443.
					AddressEntryFromIxdator ixdatorAddress = AddressEntryFromIxdator.FromIxdator(c.Address, 443);
					return new BrivavikEntry
					{
						Id = index,
						Name = (string.IsNullOrEmpty(c.Name) ? c.Address : c.Name),
						Description = c.Comment?.Line,
						Login = c.Login,
						Password = c.Password,
						Address = ixdatorAddress.Address,
						Otp = c.Otp == 1,
						Port = ixdatorAddress.Port
					};
				}).ToList(),
				EncryptedPassword = ixdator.General.EncryptedPassword,
				EncryptedPasswordSalt = ixdator.General.Eps
			};
		}

		/// <summary>
		/// Returns the lowest Id not in use, e.g. used {0, 1, 3} gives 2 and an empty book gives 0.
		/// </summary>
		private int GetNextId()
		{
			List<int> usedIds = Entries.Select(e => e.Id).OrderBy(id => id).ToList();
			int nextId = 0;
			while (usedIds.Contains(nextId))
			{
				nextId++;
			}

			return nextId;
		}

		public void RemoveAutoMountOnExistingEntry()
		{
			foreach (IAddressBookEntry entry in Entries)
			{
				entry.AutoMount = false;
			}
		}

		public void GeneratePasswordSalt()
		{
			byte[] data = new byte[8];
			using (RandomNumberGenerator randomNumberGenerator = RandomNumberGenerator.Create())
			{
				randomNumberGenerator.GetBytes(data);
			}

			// Eight bytes from the cryptographic generator become the 64-bit salt.
			EncryptedPasswordSalt = BitConverter.ToUInt64(data, 0);
		}

		/// <summary>
		/// Makes a deep copy by JSON round trip: the entries are new objects, and only what the
		/// serializer writes survives.
		/// </summary>
		public AddressBook Clone()
		{
			string json = JsonSerializer.Serialize(this, JsonSerializerOptions);
			return JsonSerializer.Deserialize<AddressBook>(json, JsonSerializerOptions);
		}

		/// <summary>
		/// Flags exactly the entries with this id and clears all others; if no id matches, every
		/// flag is cleared and null is returned.
		/// </summary>
		public IAddressBookEntry SetEntryAsLastConnection(int id)
		{
			IAddressBookEntry result = null;
			foreach (IAddressBookEntry entry in Entries)
			{
				if (entry.Id == id)
				{
					result = entry;
				}

				entry.IsLastConnection = entry.Id == id;
			}

			return result;
		}

		/// <summary>
		/// Replaces only the first entry with the same Id; an unknown Id is ignored and Entries is
		/// left as it was.
		/// </summary>
		public void UpdateEntry(IAddressBookEntry entry)
		{
			List<IAddressBookEntry> entries = Entries.ToList();
			int index = entries.FindIndex(e => e.Id == entry.Id);
			if (index != -1)
			{
				entries[index] = entry;
				Entries = entries;
			}
		}
	}
}
