using System.ComponentModel.DataAnnotations;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNService.Controllers.Requests
{
    /// <summary>
    /// The entry is required, while the password may be null, meaning the user must type it when
    /// connecting.
    /// </summary>
    public class AddressBookEntryPasswordRequest
    {
        /// <summary>
        /// Элемент для добавления в адресную книгу.
        /// </summary>
        [Required]
        public IAddressBookEntry AddressBookEntry { get; set; }

        /// <summary>
        /// Текущий пароль для подключения к сети.
        /// Если значение отсутствует, требуется ввести пароль вручную.
        /// </summary>
        public string? Password { get; set; }
    }
}
