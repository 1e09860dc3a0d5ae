/*
 * Converts an address book entry to the requested concrete type: an entry already of that type is
 * returned unchanged, and otherwise a new BrivavikEntry or BrivavikSsoEntry is built from it.
 */
using System;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Models.AddressBook;

namespace SSLVPNService.Models.AddressBook;

public static class AddressBookEntryFactory
{
    public static IAddressBookEntry ConvertTo<TDestination>(IAddressBookEntry entry) where TDestination : IAddressBookEntry
    {
        // A null entry throws NullReferenceException here, before any type comparison or
        // conversion is reached.
        Type destType = typeof(TDestination);
        // Exact runtime-type match, so a subclass of TDestination is still converted.
        if (entry.GetType() == destType)
        {
            return entry;
        }

        if (destType == typeof(BrivavikEntry))
        {
            // An OpenVpnEntry casts to null here, and the constructor then throws
            // NullReferenceException reading Id.
            return new BrivavikEntry(entry as IAddressBookEntryWithBrivavikInfos);
        }

        if (destType == typeof(BrivavikSsoEntry))
        {
            return new BrivavikSsoEntry(entry as IAddressBookEntryWithBrivavikInfos);
        }

        // Any other destination, such as OpenVpnEntry, is rejected.
        throw new ArgumentException($"Cannot convert {entry.GetType()} to {destType}");
    }
}
