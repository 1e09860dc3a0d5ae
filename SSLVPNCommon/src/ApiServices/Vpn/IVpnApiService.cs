/*
 * VPN control calls. The connect, connect-by-entry and disconnect calls return raw HTTP responses
 * for the caller to inspect and dispose. Connections can be made from explicit address, port and
 * credentials, from an address book entry id or object, from an ovpn file path, or by single
 * sign-on. Status polling and fetching script content return parsed models and accept cancellation
 * tokens.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Models.Vpn;

namespace SSLVPNCommon.ApiServices.Vpn
{
    public interface IVpnApiService
    {
        Task<HttpResponseMessage> ConnectBrivavikAsync(string address, ushort port, string user, string password, string otp, string addressBookPassword, string certHash, int? entryId = null);
        Task<HttpResponseMessage> ConnectOpenVpnEntryAsync(string user, string password, string otp, string addressBookPassword, int entryId);
        Task<HttpResponseMessage> DirectConnectOpenVpnAsync(string ovpnFilePath, string user, string password, string otp);
        Task<HttpResponseMessage> ConnectBrivavikSsoAsync(string address, ushort port, string addressBookPassword, string certHash, int? entryId = null);
        Task<HttpResponseMessage> ConnectAsync(IAddressBookEntry entry, string addressBookPassword, string otp = null);
        Task<HttpResponseMessage> DisconnectAsync();
        Task<VpnStatus> GetStatusAsync(CancellationToken token);
        Task<VpnScriptContent> GetVpnScriptAsync(CancellationToken token);
    }
}
