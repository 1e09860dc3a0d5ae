namespace ModuleApi;

public static class ModulesKeys
{
    public const string MeshAgent = "mesh-agent";
    public const string VpnSsl = "ssl-vpn";
    public const string Oversec = "oversec";

    /// <summary>
    /// Only the SSL VPN key is listed; the mesh agent and oversec keys are not part of this order.
    /// </summary>
    public static string[] ModulesOrder => [VpnSsl];
}
