/*
 * Checks a batch of address book entries in one pass and gathers three results: a validity flag
 * for each entry, the names used more than once, and the names of entries marked for auto-mount.
 * ValidateEntries picks a private validator by the entry's concrete type. Each validator combines
 * checks from AddressBookEntryHelper into one boolean. The two result classes carry these outputs
 * back to the caller.
 */
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Utils;

namespace SSLVPNService.Helpers;

public static class AddressBookEntriesHelper
{
    public static AddressBookEntriesValidationResult ValidateEntries(IEnumerable<IAddressBookEntry> entries)
    {
        var entriesValidationResults = new List<AddressBookEntryValidationResult>();
        // Counts how often each name occurs. The default string comparer is case-sensitive, so "A"
        // and "a" are counted separately.
        var duplicateNames = new Dictionary<string, int>();
        var autoMountNames = new List<string>();

        foreach (var entry in entries)
        {
            // Only these three types produce a result row. An entry of any other type gets no row
            // but still counts toward duplicate and auto-mount names below.
            switch (entry)
            {
                case OpenVpnEntry openVpnEntry:
                    entriesValidationResults.Add(new AddressBookEntryValidationResult
                    {
                        Id = openVpnEntry.Id,
                        Name = openVpnEntry.Name,
                        IsValid = ValidateOpenVpnEntry(openVpnEntry)
                    });

                    break;
                case BrivavikEntry brivavikEntry:
                    entriesValidationResults.Add(new AddressBookEntryValidationResult
                    {
                        Id = brivavikEntry.Id,
                        Name = brivavikEntry.Name,
                        IsValid = ValidateBrivavikEntry(brivavikEntry)
                    });

                    break;
                case BrivavikSsoEntry brivavikSsoEntry:
                    entriesValidationResults.Add(new AddressBookEntryValidationResult
                    {
                        Id = brivavikSsoEntry.Id,
                        Name = brivavikSsoEntry.Name,
                        IsValid = ValidateBrivavikSsoEntry(brivavikSsoEntry)
                    });
                    break;
            }

            // Runs for every entry whatever its type. For example, names "A", "B", "A" give counts
            // A=2 and B=1.
            if (duplicateNames.ContainsKey(entry.Name))
                duplicateNames[entry.Name] += 1;
            else
                duplicateNames[entry.Name] = 1;

            // A name is added once per auto-mounted entry, so two auto-mounted entries sharing a
            // name list it twice.
            if (entry.AutoMount)
                autoMountNames.Add(entry.Name);
        }

        // In the example above, only counts above one survive, so DuplicateNames is ["A"].
        return new AddressBookEntriesValidationResult
        {
            EntriesResult = entriesValidationResults,
            DuplicateNames = duplicateNames
                .Where(d => d.Value > 1)
                .Select(d => d.Key)
                .ToArray(),
            AutoMountEntries = autoMountNames.ToArray()
        };
    }

    private static bool ValidateOpenVpnEntry(OpenVpnEntry entry)
    {
        var nameValidationResult = AddressBookEntryHelper.ValidateEntryName(entry.Name);
        // A file path or inline file content is enough on its own. The entry fails only when both
        // are null or empty.
        var fileValidationResult = !string.IsNullOrEmpty(entry.OvpnFilePath) || !string.IsNullOrEmpty(entry.OvpnFileContent);

        return nameValidationResult == EEntryNameValidationResult.Valid
            && fileValidationResult;
    }

    private static bool ValidateBrivavikEntry(BrivavikEntry entry)
    {
        var nameValidationResult = AddressBookEntryHelper.ValidateEntryName(entry.Name);
        var addressValidationResult = AddressBookEntryHelper.ValidateAddress(entry.Address);
        var portValidationResult = AddressBookEntryHelper.IsPortValid(entry.Port);
        // Each check is stored before combining, so every helper runs even when an earlier check
        // has already failed.
        var loginPasswordValidationResult = AddressBookEntryHelper.ValidateLogin(entry.Login, entry.Password!);

        return nameValidationResult == EEntryNameValidationResult.Valid
            && addressValidationResult
            && portValidationResult
            && loginPasswordValidationResult;
    }
    
    /// <summary>
    /// Uses the same checks as the non-SSO entry but has no login or password check.
    /// </summary>
    private static bool ValidateBrivavikSsoEntry(BrivavikSsoEntry entry)
    {
        var nameValidationResult = AddressBookEntryHelper.ValidateEntryName(entry.Name);
        var addressValidationResult = AddressBookEntryHelper.ValidateAddress(entry.Address);
        var portValidationResult = AddressBookEntryHelper.IsPortValid(entry.Port);

        return nameValidationResult == EEntryNameValidationResult.Valid
               && addressValidationResult
               && portValidationResult;
    }
}

public class AddressBookEntriesValidationResult
{
    public required IReadOnlyCollection<AddressBookEntryValidationResult> EntriesResult { get; set; }
    public required string[] DuplicateNames { get; set; }
    public required string[] AutoMountEntries { get; set; }
}

public class AddressBookEntryValidationResult
{
    public required int Id { get; set; }
    public required string Name { get; set; }
    public required bool IsValid { get; set; }
}
