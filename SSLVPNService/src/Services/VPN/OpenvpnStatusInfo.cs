/*
 * Holds the last known OpenVPN state, management-interface state, local IP and UTC update time as
 * mutable public fields.
 */
using System;
using SSLVPNCommon.Models.Vpn;

namespace SSLVPNService.Services.VPN
{
    internal sealed class OpenvpnStatusInfo
    {
        public OpenvpnState Status = OpenvpnState.Unknown;
        public DateTime LastUpdateTimeUtc;
        public ManagementInterfaceState InternalState;
        public string LocalIp;
    }
}
