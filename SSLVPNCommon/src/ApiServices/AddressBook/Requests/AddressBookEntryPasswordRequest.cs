/*
 * Request body pairing an address book entry with the password; used by add, update and delete.
 */
using System.ComponentModel.DataAnnotations;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNCommon.ApiServices.AddressBook.Requests
{
    public class AddressBookEntryPasswordRequest
    {
        [Required]
        public IAddressBookEntry AddressBookEntry { get; set; }
        public string Password { get; set; }
    }
}
