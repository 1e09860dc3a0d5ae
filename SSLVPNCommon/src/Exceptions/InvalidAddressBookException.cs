using System.Text.Json.Serialization;

namespace SSLVPNCommon.Exceptions;

/// <summary>
/// An address book that cannot be imported: the names of its invalid entries, its duplicate
/// names and its automatic-connection entries. The service sends it as the body of a 400 answer.
/// </summary>
public class InvalidAddressBookException : Exception
{
    public string[] InvalidEntries { get; set; } = [];

    public string[] DuplicateNames { get; set; } = [];

    public string[] AutomountEntries { get; set; } = [];

    [JsonConstructor]
    public InvalidAddressBookException() : base("The address book is invalid")
    {
    }

    public InvalidAddressBookException(string[] invalidNames, string[] duplicateNames, string[] autoMountEntries) : this()
    {
        InvalidEntries = invalidNames;
        DuplicateNames = duplicateNames;
        AutomountEntries = autoMountEntries;
    }
}
