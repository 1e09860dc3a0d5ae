/*
 * Request body holding only the address book password, for get, migrate and last-connection calls.
 */
namespace SSLVPNCommon.ApiServices.AddressBook.Requests
{
    public class PasswordRequest
    {
        public string Password { get; set; }
    }
}
