/*
 * Request model with EncryptPassword and Password strings, neither marked Required.
 */
namespace SSLVPNService.Controllers.Requests;

public class ExportAddressBookRequest
{
    public string EncryptPassword { get; set; }

    public string Password { get; set; }
}
