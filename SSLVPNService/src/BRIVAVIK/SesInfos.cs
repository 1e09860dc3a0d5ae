namespace SSLVPNService.BRIVAVIK;

/// <summary>
/// The endpoint protection agent installed beside the client, if any.
/// </summary>
public sealed class SesInfos
{
    public string? SesVersion { get; set; }
}
