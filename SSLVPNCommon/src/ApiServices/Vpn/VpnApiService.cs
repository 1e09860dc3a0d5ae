/*
 * Builds the request bodies that start a VPN connection and posts them to /vpn, deletes /vpn to
 * disconnect, and reads the status and script resources. Each connect body carries a connection
 * type and a fifteen-second timeout. For credentialed kinds it also carries login data, whose
 * useOtpCode flag comes from whether an OTP was given. ConnectAsync chooses the kind from an
 * address book entry, while the other connect methods take their fields directly. Connect and
 * disconnect return the raw response undisposed, for the caller to inspect and dispose. The two
 * reads dispose their responses and return null on an error status.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SSLVPNCommon.ApiServices.Converters;
using SSLVPNCommon.ApiServices.HttpClientHelper;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Models.Vpn;
using SSLVPNCommon.Utils;

namespace SSLVPNCommon.ApiServices.Vpn
{
    public class VpnApiService : IVpnApiService
    {
        private readonly IHttpClientHelper _httpClientHelper;
        /// <summary>
        /// Case-insensitive options, used only when reading the status and script bodies.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions;

        public VpnApiService(IHttpClientHelper httpClientHelper)
        {
            _httpClientHelper = httpClientHelper;
            _jsonSerializerOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
        }

        /// <summary>
        /// otp decides both OTP fields: "123456" sends useOtpCode true with that code, and null
        /// sends false with a null code.
        /// </summary>
        public async Task<HttpResponseMessage> ConnectBrivavikAsync(string address, ushort port, string user,
            string password, string? otp, string? addressBookPassword, string? certHash, int? entryId)
        {
            HttpResponseMessage response = await _httpClientHelper.Post("/vpn",
                new
                {
                    type = ConnectionType.BrivavikDirect,
                    credentials = new { login = user, password, useOtpCode = otp is not null, otpCode = otp },
                    addressBookPassword,
                    timeout = TimeSpan.FromSeconds(15), address, port, certHash, entryId
                });
            return response;
        }

        public async Task<HttpResponseMessage> ConnectBrivavikSsoAsync(string address, ushort port,
            string? addressBookPassword, string? certHash, int? entryId)
        {
            // SSO sends an empty credentials object instead of login fields.
            HttpResponseMessage response = await _httpClientHelper.Post("/vpn",
                new
                {
                    type = ConnectionType.BrivavikSso,
                    credentials = new { },
                    addressBookPassword,
                    timeout = TimeSpan.FromSeconds(15), address, port, certHash, entryId
                });
            return response;
        }

        public async Task<HttpResponseMessage> ConnectOpenVpnEntryAsync(string user, string password, string? otp,
            string? addressBookPassword, int entryId)
        {
            // The entry is named only by entryId; no address, port or certificate hash is sent.
            HttpResponseMessage response = await _httpClientHelper.Post("/vpn",
                new
                {
                    type = ConnectionType.Openvpn,
                    addressBookPassword,
                    credentials = new { login = user, password, useOtpCode = otp is not null, otpCode = otp },
                    timeout = TimeSpan.FromSeconds(15), entryId
                });
            return response;
        }

        public async Task<HttpResponseMessage> DirectConnectOpenVpnAsync(string ovpnFilePath, string user,
            string password, string? otp)
        {
            // File.OpenRead throws for a missing or unreadable path before any request is made,
            // and the stream is disposed when the method returns.
            await using FileStream fileStream = File.OpenRead(ovpnFilePath);
            // The gzip stream is closed before its output is read, so the compressed data ends
            // with its trailer.
            string base64 = await CompressedContent.Compress(fileStream);
            // The configuration travels inline as compressed base64 text, with no entryId, so this
            // connects without an address book entry.
            HttpResponseMessage response = await _httpClientHelper.Post("/vpn",
                new
                {
                    type = ConnectionType.Openvpn,
                    ovpnFile = base64,
                    credentials = new { login = user, password, useOtpCode = otp is not null, otpCode = otp },
                    timeout = TimeSpan.FromSeconds(15)
                });
            return response;
        }

        /// <summary>
        /// SSO entries are routed to ConnectBrivavikSsoAsync, so otpCode is ignored for them. For
        /// other entries the type switch runs while the body is built, so an unsupported entry type
        /// throws NotSupportedException before anything is posted. BrivavikEntry maps to the direct
        /// type and OpenVpnEntry to the OpenVPN type.
        /// </summary>
        public async Task<HttpResponseMessage> ConnectAsync(IAddressBookEntry entry, string? addressBookPassword,
            string? otpCode)
        {
            if (entry is BrivavikSsoEntry brivavikSsoEntry)
            {
                return await ConnectBrivavikSsoAsync(brivavikSsoEntry.Address, brivavikSsoEntry.Port, addressBookPassword,
                    brivavikSsoEntry.CertHash, brivavikSsoEntry.Id);
            }

            // Entries with credentials send their saved login and password, and other entries send
            // null credentials; certHash is sent only for entries exposing BRIVAVIK info.
            return await _httpClientHelper.Post("/vpn", new
            {
                entryId = entry.Id,
                credentials = entry is IAddressBookEntryWithCredentials entryWithCredentials
                    ? new { login = entryWithCredentials.Login, password = entryWithCredentials.Password, useOtpCode = otpCode is not null, otpCode = otpCode }
                    : null,
                timeout = TimeSpan.FromSeconds(15),
                addressBookPassword,
                certHash = entry is IAddressBookEntryWithBrivavikInfos entryWithBrivavikInfos
                    ? entryWithBrivavikInfos.CertHash
                    : null,
                type = entry switch
                {
                    BrivavikEntry => ConnectionType.BrivavikDirect,
                    OpenVpnEntry => ConnectionType.Openvpn,
                    _ => throw new NotSupportedException($"Entry type {entry.GetType()} is not supported")
                }
            });
        }

        public async Task<HttpResponseMessage> DisconnectAsync()
        {
            // No body is sent, and the caller owns the returned response.
            HttpResponseMessage response = await _httpClientHelper.Delete("/vpn");
            return response;
        }

        /// <summary>
        /// The token cancels both the request and the body read. A JSON null body also gives null,
        /// and malformed JSON throws JsonException to the caller.
        /// </summary>
        public async Task<VpnStatus?> GetStatusAsync(CancellationToken token)
        {
            using HttpResponseMessage result = await _httpClientHelper.Get("/vpn/status", token);
            if (result.IsSuccessStatusCode)
            {
                string content = await result.Content.ReadAsStringAsync(token);
                return JsonSerializer.Deserialize<VpnStatus>(content, _jsonSerializerOptions);
            }

            return null;
        }

        /// <summary>
        /// Follows the same pattern as GetStatusAsync, for the script resource.
        /// </summary>
        public async Task<VpnScriptContent?> GetVpnScriptAsync(CancellationToken token)
        {
            using HttpResponseMessage result = await _httpClientHelper.Get("/vpn/script", token);
            if (result.IsSuccessStatusCode)
            {
                string content = await result.Content.ReadAsStringAsync(token);
                return JsonSerializer.Deserialize<VpnScriptContent>(content, _jsonSerializerOptions);
            }

            return null;
        }
    }
}
