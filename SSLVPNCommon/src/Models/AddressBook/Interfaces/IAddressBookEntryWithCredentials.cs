/*
 * Entry kind that also stores a login, a password and an OTP flag.
 */
namespace SSLVPNCommon.Models.AddressBook.Interfaces
{
    public interface IAddressBookEntryWithCredentials : IAddressBookEntry
    {
        string Login { get; set; }
        string Password { get; set; }
        bool Otp { get; set; }
    }
}
