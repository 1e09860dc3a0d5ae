namespace SSLVPNCommon.Models.Status;

/// <summary>
/// What GET /status answers for the calling user.
/// </summary>
public class ServiceStatus
{
    public DateTimeOffset LastAddressBookUpdateTime { get; set; }
}
