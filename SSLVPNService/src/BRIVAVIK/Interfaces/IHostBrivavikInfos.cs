namespace SSLVPNService.BRIVAVIK.Interfaces;

/// <summary>
/// What the host check tells the gateway about this machine.
/// </summary>
public interface IHostBrivavikInfos
{
    Dictionary<string, string> ToUrlQueryArguments();
}
