/*
 * Request model pairing Content with Password, both strings, neither marked Required.
 */
namespace SSLVPNService.Controllers.Requests;

public class ImportAddressBookRequest
{
    public string Content { get; set; }

    public string Password { get; set; }
}
