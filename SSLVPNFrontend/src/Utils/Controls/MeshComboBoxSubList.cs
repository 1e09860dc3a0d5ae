/*
 * Groups address-book entries under a title; both properties start null and must be assigned.
 */
using System.Collections.Generic;
using SSLVPNCommon.Models.AddressBook;

namespace SSLVPNFrontend.Utils.Controls;

public class MeshComboBoxSubList
{
    public string Title { get; set; } = null!;
    public IEnumerable<AddressBookEntryMetadata> Entries { get; set; } = null!;
}
