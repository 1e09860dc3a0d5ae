/*
 * Declares the machine's tunnel service: connecting with a configuration and the requesting peer,
 * status and queued script per session user, building a configuration from an address book entry,
 * closing, and reporting the owner and originating process id. Events signal the tunnel coming up
 * and closing.
 */
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Models.Vpn;
using SSLVPNService.Models.IPCPeer;
using SSLVPNService.Models.Vpn.Configuration;

namespace SSLVPNService.Services.VPN.Interfaces
{
    /// <summary>
    /// The one tunnel of the machine, its owner and the scripts queued for its users.
    /// </summary>
    public interface IVpnService : IDisposable
    {
        event EventHandler? VpnTunnelUp;

        event EventHandler? VpnTunnelClosed;

        Task<LanguageExt.Common.Result<VpnStatus>> ConnectVpnAsync(IVpnConfiguration config, PeerData peerData, CancellationToken token);

        VpnStatus GetVpnStatus(string sessionUser);

        LanguageExt.Common.Result<VpnScriptContent> GetUserScriptToExecute(string sessionUser);

        IVpnConfiguration GetVpnConfigFromAddressBookEntry(IAddressBookEntry entry);

        Task<LanguageExt.Common.Result<LanguageExt.Unit>> CloseVpn();

        int? GetProcessIdThatInitiatedTheCurrentConnection();

        string? GetVpnOwner();
    }
}
