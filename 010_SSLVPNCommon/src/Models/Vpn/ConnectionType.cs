namespace SSLVPNCommon.Models.Vpn
{
    /// <summary>
    /// The two BRIVAVIK kinds differ in whether credentials are sent or single sign-on is used.
    /// </summary>
    public enum ConnectionType
    {
        Openvpn,
        BrivavikDirect,
        BrivavikSso,
    }
}
