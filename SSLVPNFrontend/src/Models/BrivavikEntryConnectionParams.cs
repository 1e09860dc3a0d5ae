/*
 * Manual connection parameters plus the address book entry's id, name and password, all required
 * at initialization.
 */
using SSLVPNCommon.Utils.Certificate;

namespace SSLVPNFrontend.Models;

public class BrivavikEntryConnectionParams : BrivavikManualConnectionParams
{
    public required int EntryId { get; init; }
    public required string Name { get; init; }
    public required string AddressBookPassword { get; init; }
}
