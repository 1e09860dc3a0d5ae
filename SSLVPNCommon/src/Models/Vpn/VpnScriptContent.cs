namespace SSLVPNCommon.Models.Vpn;

/// <summary>
/// A script the service queued for the desktop user to run when the tunnel goes up or down.
/// </summary>
public class VpnScriptContent
{
    public enum ScriptType
    {
        Up,
        Down,
    }

    public string Username { get; set; }

    public string LocalIp { get; set; }

    public string ScriptBase64 { get; set; }

    public ScriptType Type { get; set; }
}
