using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNCommon.Models.AddressBook;

/// <summary>
/// The address book as the service sends it.
/// </summary>
public class JsonAddressBook
{
    public IAddressBookEntry[] Entries { get; set; } = [];
}
