namespace SSLVPNService.BRIVAVIK.Interfaces;

/// <summary>
/// This machine as the host check describes it; no infos and a message when it failed.
/// </summary>
public sealed class HostCheckResult
{
    public IHostBrivavikInfos? HostBrivavikInfos { get; init; }

    public string Message { get; init; } = string.Empty;
}
