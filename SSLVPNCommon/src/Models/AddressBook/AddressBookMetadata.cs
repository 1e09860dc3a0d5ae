/*
 * Summarizes an address book for storage as JSON: whether any entry auto-mounts, whether the book
 * is encrypted, and the id, name and last-connection flag of each favorite or last-connected
 * entry. ToJson and FromJson move that summary through a stream with System.Text.Json. Reading
 * calls the two-flag constructor and then fills Entries through its setter.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNCommon.Models.AddressBook;

public class AddressBookMetaData
{
    /// <summary>
    /// Determine whether the address book contains at least one AutoMount entry
    /// </summary>
    public bool ContainsAutoMountEntry { get; set; }

    /// <summary>
    /// Determine whether the address book is encrypted
    /// </summary>
    public bool IsEncrypted { get; set; }

    /// <summary>
    /// List of favorites entries
    /// </summary>
    public IEnumerable<AddressBookEntryMetadata> Entries { get; set; } = [];

    public AddressBookMetaData(IEnumerable<IAddressBookEntry> entries, bool isEncrypted)
    {
        // Every entry is checked, so an auto-mount entry that is neither a favorite nor the last
        // connection still sets this flag.
        ContainsAutoMountEntry = entries.Any(entry => entry.AutoMount);
        IsEncrypted = isEncrypted;
        // For three entries, one favorite, one last connection and one neither, Entries ends with
        // two items.
        Entries = entries
            .Where(entry => entry.IsFavorite || entry.IsLastConnection)
            .Select(entry => new AddressBookEntryMetadata(entry))
            .ToList();
    }


    public AddressBookMetaData()
    {
    }

    /// <summary>
    /// The deserializer matches these parameters to the JSON properties by name.
    /// </summary>
    [JsonConstructor]
    public AddressBookMetaData(bool containsAutoMountEntry, bool isEncrypted)
    {
        ContainsAutoMountEntry = containsAutoMountEntry;
        IsEncrypted = isEncrypted;
    }

    public static void ToJson(AddressBookMetaData addressBookMetaData, Stream stream)
    {
        JsonSerializer.Serialize(stream, addressBookMetaData);
    }

    public static AddressBookMetaData FromJson(Stream stream)
    {
        return JsonSerializer.Deserialize<AddressBookMetaData>(stream)!;
    }
}

public class AddressBookEntryMetadata
{
    public int Id { get; set; }

    public string Name { get; set; }

    public bool IsLastConnection { get; set; }

    public AddressBookEntryMetadata()
    {
    }

    [JsonConstructor]
    public AddressBookEntryMetadata(int id, string name, bool isLastConnection)
    {
        Id = id;
        Name = name;
        IsLastConnection = isLastConnection;
    }

    public AddressBookEntryMetadata(IAddressBookEntry entry)
    {
        Id = entry.Id;
        Name = entry.Name;
        IsLastConnection = entry.IsLastConnection;
    }
}
