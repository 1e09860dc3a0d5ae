/*
 * Import request body: the compressed address book text and its password.
 */
namespace SSLVPNCommon.ApiServices.AddressBook.Requests
{
    public class ImportAddressBookRequest
    {
        public string Content { get; set; }
        public string Password { get; set; }
    }
}
