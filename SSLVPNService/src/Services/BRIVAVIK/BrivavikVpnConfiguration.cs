/*
 * Every request goes through SendAsync, which builds a fresh client from the site's CertHash,
 * SessionCookie and Address. A TLS failure becomes an UnprocessableEntityException carrying the
 * certificate chain, and any other transport failure becomes BrivavikConnectionFailed.
 * RetrieveConfig chains four steps: the hash request, a comparison with the stored hash, an
 * optional zip download stored through ISitesConfiguration, and a copy of the site's
 * openvpn_client.ovpn into OpenvpnSettings. That last copy runs even when nothing was downloaded.
 * Replies pass through ThrowIfRefused before their body is used.
 */
using System.Text.Json;
using System.Xml.Serialization;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNService.BRIVAVIK;
using SSLVPNService.BRIVAVIK.Interfaces;
using SSLVPNService.Configuration;
using SSLVPNService.Extensions.Exceptions;
using SSLVPNService.Lang;
using SSLVPNService.Services.BRIVAVIK.Interfaces;
using SSLVPNService.Services.BRIVAVIK.Result;
using CertificateError = SSLVPNCommon.Models.CertificateError;

namespace SSLVPNService.Services.BRIVAVIK;

/// <summary>
/// Gets the gateway's VPN configuration for a user, over HTTPS:
/// GET /auth/v1/sslvpn/joinable answers when the gateway can be joined;
/// POST /auth/v1/sslvpn/config/hash and POST /auth/v1/sslvpn/config (form user, pass, or the SSO
/// session cookie) answer the configuration's SHA-256 (text) and the configuration zip. A refusal
/// is an "nws" XML reply whose ret/@code is a FirewallErrorCode. The zip is downloaded only when
/// its hash differs from the user's copy of the site; the site is then copied into openvpn's
/// working folder.
/// </summary>
internal sealed class BrivavikVpnConfiguration : IBrivavikVpnConfiguration
{
    /// <summary>
    /// Kept so that each request's HTTP client can get its own logger.
    /// </summary>
    private readonly INamedLoggerProvider _loggerProvider;
    private readonly ILog _logger;
    private readonly ITranslations _translations;
    private readonly ISitesConfiguration _sitesConfiguration;
    private readonly OpenvpnSettings _openvpnSettings;

    public BrivavikVpnConfiguration(INamedLoggerProvider loggerProvider, ITranslations translations, ISitesConfiguration sitesConfiguration, OpenvpnSettings openvpnSettings)
    {
        _loggerProvider = loggerProvider;
        _logger = loggerProvider.GetLogger(nameof(BrivavikVpnConfiguration));
        _translations = translations;
        _sitesConfiguration = sitesConfiguration;
        _openvpnSettings = openvpnSettings;
    }

    /// <summary>
    /// Only the status code is checked here; the body is not read, so an XML refusal sent with a
    /// success status passes.
    /// </summary>
    public async Task CheckBrivavikIsJoinable(string hostUsername, SiteInfo siteInfo, CancellationToken token)
    {
        using var response = await SendAsync(siteInfo, HttpMethod.Get, "/auth/v1/sslvpn/joinable", null, token);
        if (!response.IsSuccessStatusCode)
            throw new InternalException(Error.BrivavikConnectionFailed, $"The gateway answered {(int)response.StatusCode}.");
    }

    public async Task<BrivavikRetrieveConfigResult> RetrieveConfig(string hostUsername, string user, string password, SiteInfo siteInfo, CancellationToken token)
    {
        // The site key combines address and port, with 443 when no port is set: address "gw" with
        // no port gives "gw_443", and with port 8443 gives "gw_8443".
        var site = $"{siteInfo.Address}_{siteInfo.Port ?? 443}";
        var form = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(user))
            form.Add("user", user);
        // When a session cookie is present the password is never sent, while the user name still
        // is if given; the form may end up empty and is posted anyway.
        if (siteInfo.SessionCookie is null && !string.IsNullOrEmpty(password))
            form.Add("pass", password);

        // ReadAnswer disposes this response after checking it for a refusal.
        var hash = new BrivavikHashResult { Hash = await ReadAnswer(await SendAsync(siteInfo, HttpMethod.Post, "/auth/v1/sslvpn/config/hash", form, token)) };
        // The comparison trims the reply and ignores case, so "ABC\n" matches a stored "abc". When
        // no hash is stored, the two are never equal, so the zip is downloaded.
        var compare = new BrivavikCompareResult { HashAreEquals = string.Equals(hash.Hash.Trim(), _sitesConfiguration.GetSiteConfigHash(hostUsername, site), StringComparison.OrdinalIgnoreCase) };
        _logger.LogDebugDump("Compared configuration hashes.", "Site", site, "Equal", compare.HashAreEquals);

        if (!compare.HashAreEquals)
        {
            using var response = await SendAsync(siteInfo, HttpMethod.Post, "/auth/v1/sslvpn/config", form, token);
            // The refusal check comes before the body is streamed into the site store.
            await ThrowIfRefused(response);
            var config = new GetConfigResult { ZipContent = await response.Content.ReadAsStreamAsync(token) };
            // The stream is disposed when this block ends, so the archive must be fully read
            // inside UpdateSiteConfigurationFromArchive.
            await using (config.ZipContent)
            {
                if (!_sitesConfiguration.UpdateSiteConfigurationFromArchive(hostUsername, site, config.ZipContent))
                    throw new InternalException(Error.ConfigFileCannotBeCopied, "The gateway's configuration could not be stored.");
            }
        }

        // This copy runs on both paths, so an unchanged hash still refreshes the working folder
        // from the stored site.
        if (!_openvpnSettings.UpdateWithOvpnFile(Path.Combine(_sitesConfiguration.GetSiteDirPath(hostUsername, site), "openvpn_client.ovpn")))
            throw new InternalException(Error.ConfigFileCannotBeCopied, "Failed to copy config file to the working folder.");

        // ConfigurationUpdated is true only when a new zip was downloaded and stored.
        return new BrivavikRetrieveConfigResult { ConfigurationUpdated = !compare.HashAreEquals };
    }

    private async Task<HttpResponseMessage> SendAsync(SiteInfo siteInfo, HttpMethod method, string path, Dictionary<string, string>? form, CancellationToken token)
    {
        // Each call creates and disposes its own client. ResponseContentRead buffers the whole
        // body before SendAsync returns, so the caller can still read the response after this
        // client and request are disposed.
        using var client = BrivavikHttpClient.Create(_loggerProvider, _translations, siteInfo.CertHash, siteInfo.SessionCookie, siteInfo.Address);
        using var request = new HttpRequestMessage(method, BrivavikHttpClient.BuildUrl(siteInfo.Address, siteInfo.Port, path));
        if (form is not null)
            request.Content = new FormUrlEncodedContent(form);
        try
        {
            var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, token);
            return response;
        }
        catch (HttpRequestException e) when (e.HttpRequestError == HttpRequestError.SecureConnectionError)
        {
            // An untrusted certificate is handed to the user with its chain, to accept it or not.
            var error = client.GetLastSslErrors();
            throw new UnprocessableEntityException(error.Error,
                JsonSerializer.Serialize(new CertificateError { Message = error.Message, CertificateChain = error.Certificates }));
        }
        catch (HttpRequestException e)
        {
            // Every other HttpRequestException is logged and reported as unreachable; a
            // cancellation is not caught here and reaches the caller as it is.
            _logger.LogDump(ELogSeverity.Warn, e, "The gateway cannot be reached.", "Address", siteInfo.Address);
            throw new InternalException(Error.BrivavikConnectionFailed, $"The gateway {siteInfo.Address} cannot be reached.");
        }
    }

    /// <summary>
    /// Takes ownership of the response and disposes it whether or not a refusal is thrown.
    /// </summary>
    private static async Task<string> ReadAnswer(HttpResponseMessage response)
    {
        using (response)
        {
            await ThrowIfRefused(response);
            return await response.Content.ReadAsStringAsync();
        }
    }

    /// <summary>
    /// Turns an "nws" XML refusal or an error status into the error it stands for.
    /// </summary>
    private static async Task ThrowIfRefused(HttpResponseMessage response)
    {
        // Only XML bodies are parsed for a refusal; any other content type goes straight to the
        // status check.
        if (response.Content.Headers.ContentType?.MediaType is "text/xml" or "application/xml")
        {
            var reply = (ConfigXmlResponse?)new XmlSerializer(typeof(ConfigXmlResponse)).Deserialize(await response.Content.ReadAsStreamAsync());
            // A missing ret element or a code of 0 is not a refusal and falls through to the
            // status check.
            if (reply?.Ret is { Code: not 0 } ret)
            {
                // A code with no FirewallErrorCode member becomes null before it is mapped, so
                // unknown codes still produce a BadRequestException with the gateway's message.
                FirewallErrorCode? code = Enum.IsDefined(typeof(FirewallErrorCode), ret.Code) ? (FirewallErrorCode)ret.Code : null;
                throw new BadRequestException(code.MapFirewallErrorCodeToRequestStatus(), ret.Msg);
            }
        }

        // Reached for non-XML replies and for XML replies without a refusal code; any non-success
        // status is then reported as a gateway internal error.
        if (!response.IsSuccessStatusCode)
            throw new InternalException(Error.BrivavikInternalError, $"The gateway answered {(int)response.StatusCode}.");
    }
}
