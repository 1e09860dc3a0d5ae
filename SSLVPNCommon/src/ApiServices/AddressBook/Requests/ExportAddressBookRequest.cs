/*
 * Export request body: the password for the exported file and the address book password.
 */
namespace SSLVPNCommon.ApiServices.AddressBook.Requests
{
    public class ExportAddressBookRequest
    {
        public string EncryptPassword { get; set; }
        public string Password { get; set; }
    }
}
