/*
 * Request body for re-encrypting the address book under a new password.
 */
namespace SSLVPNCommon.ApiServices.AddressBook.Requests
{
    public class EncryptAddressBookRequest
    {
        public string NewPassword { get; set; }
        public string CurrentPassword { get; set; }
    }
}
