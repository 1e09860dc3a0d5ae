/*
 * Builds a summary of an address book from its entries and the encryption flag passed in, and
 * writes it to or reads it from a stream as JSON. GetMetaDataFromAddressBook maps each kept entry
 * through GetMetaDataFromAddressBookEntry.
 */
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNService.Helpers;


internal static class AddressBookMetaDataHelper
{
    internal static AddressBookMetaData GetMetaDataFromAddressBook(
        SSLVPNService.Models.AddressBook.AddressBook addressBook, bool isEncrypted
    )
    {
        // Only favourite or last-connected entries are summarised, while the auto-connect flag
        // covers every entry.
        var metaData = new AddressBookMetaData
        {
            ContainsAutoMountEntry = addressBook.Entries.Any(entry => entry.AutoMount),
            IsEncrypted = isEncrypted,
            Entries = addressBook.Entries
                .Where(entry => entry.IsFavorite || entry.IsLastConnection)
                .Select(GetMetaDataFromAddressBookEntry)
                .ToList()
        };

        return metaData;
    }

    /// <summary>
    /// Copies only Id, Name and IsLastConnection; the favourite flag is not carried over, so a
    /// favourite that was not the last connection shows IsLastConnection false.
    /// </summary>
    internal static AddressBookEntryMetadata GetMetaDataFromAddressBookEntry(IAddressBookEntry entry)
    {
        var entryMetaData = new AddressBookEntryMetadata
        {
            Id = entry.Id, Name = entry.Name, IsLastConnection = entry.IsLastConnection
        };

        return entryMetaData;
    }

    /// <summary>
    /// Uses default serializer options, so property names keep their C# casing, which FromJson's
    /// default case-sensitive matching expects; the stream is neither closed nor rewound.
    /// </summary>
    public static void ToJson(AddressBookMetaData addressBookMetaData, Stream stream)
    {
        System.Text.Json.JsonSerializer.Serialize(stream, addressBookMetaData);
    }

    /// <summary>
    /// Returns null when the stream holds the JSON literal null; malformed JSON throws instead.
    /// </summary>
    public static AddressBookMetaData? FromJson(Stream stream)
    {
        return System.Text.Json.JsonSerializer.Deserialize<AddressBookMetaData>(stream);
    }
}
