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

        // Other names of the same kinds, used by the service and the module.
        OpenVpn = Openvpn,
        OpenVPN = Openvpn,
        OVPN = Openvpn,
        Brivavik = BrivavikDirect,
        Direct = BrivavikDirect,
        Password = BrivavikDirect,
        MESH = BrivavikDirect,
        BrivavikSsoConnection = BrivavikSso,
        Sso = BrivavikSso,
        SSO = BrivavikSso,
        MESH_SSO = BrivavikSso,
    }
}
