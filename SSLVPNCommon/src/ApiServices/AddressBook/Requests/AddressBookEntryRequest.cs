/*
 * Request body carrying only an address book entry, marked required, with no password.
 */
using System.ComponentModel.DataAnnotations;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNCommon.ApiServices.AddressBook.Requests
{
    public class AddressBookEntryRequest
    {
        [Required]
        public IAddressBookEntry AddressBookEntry { get; set; }
    }
}
