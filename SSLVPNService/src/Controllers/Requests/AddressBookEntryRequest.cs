using System.ComponentModel.DataAnnotations;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNService.Controllers.Requests
{
    /// <summary>
    /// Required makes model validation reject a body without an entry.
    /// </summary>
    public class AddressBookEntryRequest
    {
        /// <summary>
        /// Элемент для добавления в адресную книгу.
        /// </summary>
        [Required]
        public IAddressBookEntry AddressBookEntry { get; set; }
    }
}
