/*
 * Fields shared by every address book entry kind: id, name, description and three flags.
 */
namespace SSLVPNCommon.Models.AddressBook.Interfaces
{
    public interface IAddressBookEntry
    {
        int Id { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        bool AutoMount { get; set; }
        bool IsFavorite { get; set; }
        bool IsLastConnection { get; set; }
    }
}
