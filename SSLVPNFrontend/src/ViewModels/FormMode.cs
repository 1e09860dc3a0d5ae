/*
 * Distinguishes whether a form edits a connection or an address book entry.
 */
namespace SSLVPNFrontend.ViewModels;

internal enum FormMode
{
    Connection,
    AddressBookEntry
}
