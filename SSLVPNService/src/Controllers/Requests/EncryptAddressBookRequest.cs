/*
 * Request model carrying NewPassword and CurrentPassword strings, neither marked Required.
 */
namespace SSLVPNService.Controllers.Requests;

public class EncryptAddressBookRequest
{
    public string NewPassword { get; set; }
    public string CurrentPassword { get; set; }
}
