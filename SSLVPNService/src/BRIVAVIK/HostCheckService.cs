/*
 * Collects a description of the local machine and posts it to a remote host-check endpoint,
 * turning the reply into a token or a typed error. MakeHostCheck builds the description: on Linux
 * and macOS only the client's assembly version, on Windows also the computer and user domain data,
 * OS version values from Environment and the registry, an SES version from the registry, and
 * antivirus and firewall health from the Windows Security Center API. SendHostCheck form-encodes
 * that object with the credentials, posts it through a client built from the site's certificate
 * hash, session cookie and address, and hands JSON replies to ParseSendHostCheckJsonResponse. No
 * state is shared between calls beyond the logger and translations given to the constructor.
 */
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNCommon.Exceptions;
using SSLVPNCommon.Extensions;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNService.Extensions.Exceptions;
using SSLVPNService.Lang;
using SSLVPNService.Services.BRIVAVIK.Result;
using SSLVPNService.BRIVAVIK.Interfaces;

namespace SSLVPNService.BRIVAVIK;

internal class HostCheckService : IHostCheck
{
    /// <summary>
    /// Kept beyond the constructor so that each HTTP client built in SendHostCheck can get its own
    /// loggers.
    /// </summary>
    private readonly INamedLoggerProvider _logProvider;
    private readonly ITranslations _translations;
    private readonly ILog _logger;

    public HostCheckService(INamedLoggerProvider loggerProvider, ITranslations translations)
    {
        _logProvider = loggerProvider;
        _translations = translations;
        _logger = loggerProvider.GetLogger("HostCheckService");
        _logger.LogDebugDump("Created.");
    }
    
    public HostCheckResult MakeHostCheck(string hostUsername, bool userCanBeAdministrator)
    {
        // Linux and macOS report only their system and the client's version.
        if (OperatingSystem.IsLinux())
            return new HostCheckResult { HostBrivavikInfos = new LinuxBrivavikInfos { SSLVPNVersion = GetSslVpnVersion() } };
        if (OperatingSystem.IsMacOS())
            return new HostCheckResult { HostBrivavikInfos = new MacBrivavikInfos { SSLVPNVersion = GetSslVpnVersion() } };

        // Everything from here on is Windows-only, because the two checks above return early on
        // the other platforms.
        var computerInfos = GetComputerInfos(hostUsername);
        var windowsVersionInfo = GetWindowsVersionInfo();

        var windowsBrivavikInfos = new WindowsBrivavikInfos
        {
            ComputerDomain = computerInfos.ComputerDomain,
            ComputerNetBios = computerInfos.ComputerNetBios,
            UserDomain = computerInfos.UserDomain,
            UserName = computerInfos.UserName,
            IsAdmin = userCanBeAdministrator,
            SSLVPNVersion = GetSslVpnVersion(),
            SESInfos = GetSesInfo(),
            WindowsVersion = windowsVersionInfo.MajorVersion,
            WindowsCurrentVersion = windowsVersionInfo.CurrentVersion,
            WindowsBuildNumber = windowsVersionInfo.CurrentBuildNumber,
            WindowsProductName = windowsVersionInfo.ProductName,
            AntivirusStatus = GetProviderStatus(Provider.Antivirus)is { Present: true } avStatus ? avStatus.Healthy : null,
            FirewallStatus = GetProviderStatus(Provider.Firewall)is { Present: true } fwStatus ? fwStatus.Healthy : null
        };

        return new HostCheckResult
        {
            HostBrivavikInfos = windowsBrivavikInfos
        };
    }

    private static string GetSslVpnVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
        version = string.Join('.', version.Split('.')[..3]);
        if (version.Length > 16)
        {
            version = version.Substring(0, 16); 
        }
        return version;
    }

    private record WindowsVersionInfo(string? MajorVersion, string? CurrentVersion, string? CurrentBuildNumber, string? ProductName);

    private WindowsVersionInfo GetWindowsVersionInfo()
    {
        var os = Environment.OSVersion;
        
        // Environment.OSVersion gives the real OS version here, so build 22631 maps to "11", build
        // 19045 with major 10 maps to "10", and a major 6 system maps to null.
        var build = os.Version.Build;
        // Build 22000 (the first release of Windows 11) and above is reported as "11". Any other
        // major version 10 is reported as "10", and every other version gets null.
        string? majorVersion = (build >= 22000 ? "11" : os.Version.Major == 10 ? "10" : null);

        string? currentVersion = null;
        string? currentBuildNumber = null;
        string? productName = null;
        try
        {
            // If the subkey cannot be opened, windowsKey is null and the first ReadValue call
            // throws. The catch below then logs it, and all three registry values stay null, while
            // majorVersion is still returned.
            using var windowsKey = Registry.LocalMachine.OpenSubKey(WindowsCurrentVersionKeyPath);

            currentVersion = ReadValue("CurrentVersion");
            currentBuildNumber = ReadValue("CurrentBuildNumber");
            productName = ReadValue("ProductName");

            // Any value that is missing or not stored as a string comes back as null and is logged
            // at debug level only, so the other values are still read.
            string? ReadValue(string valueName)
            {
                var value = windowsKey.GetValue(valueName) as string;
                if (value is not null) return value;
                _logger.LogDebugDump("Failed to read registry value.", ("ValueName", valueName));
                return null;
            }
        }
        catch (Exception e)
        {
            _logger.LogDump(ELogSeverity.Error, e, "Failed to open registry.", ("SubKey", WindowsCurrentVersionKeyPath));
        }
        
        return new(majorVersion, currentVersion, currentBuildNumber, productName);
    }

    private enum Provider
    {
        Antivirus,
        Firewall
    }

    private record ProviderStatus(bool Present, bool Healthy);

    /// <summary>
    /// Returns null when the query could not be made, (false, false) when no such provider is
    /// registered, and (true, healthy) otherwise. Healthy is true only for the GOOD health state.
    /// </summary>
    private ProviderStatus? GetProviderStatus(Provider provider)
    {
        // Bitwise flags
        // link: https://learn.microsoft.com/fr-fr/windows/win32/api/wscapi/ne-wscapi-wsc_security_provider
        uint? result = provider switch
        {
            Provider.Antivirus => (uint)0x4, // WSC_SECURITY_PROVIDER_ANTIVIRUS
            Provider.Firewall => (uint)0x1,  // WSC_SECURITY_PROVIDER_FIREWALL
            _ => null
        };

        if (result is null)
        {
            _logger.LogDump(ELogSeverity.Error, "GetProviderStatus: Unknown provider.", ("Provider", provider));
            return null;
        }

        // The return value is handled as a status code. 0 means the health value was filled in, 1
        // means no provider of that kind is on the machine, and any other value is logged and
        // reported as unknown.
        var status = SecurityProviderHelper.WscGetSecurityProviderHealth(result.Value, out var providerHealth);
        switch (status)
        {
            case 1:
                _logger.LogDebugDump("No provider found on this computer.", ("Provider", provider));
                return new ProviderStatus(false, false);
            case 0: // ERROR_SUCCESS
                break;
            default:
                var hresult = Marshal.GetHRForLastWin32Error(); // aka GetLastHResultError
                _logger.LogDebugDump("Failed to retrieve provider health.", ("Provider", provider), ("Result", hresult));
                return null;
        }

        return new ProviderStatus(true, providerHealth == SecurityProviderHelper.WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD);
    }

    private record ComputerInfos(string ComputerDomain, string ComputerNetBios, string UserDomain, string UserName);

    private static ComputerInfos GetComputerInfos(string user)
    {
        // The DNS domain of the machine; it can be empty when the computer is not joined to a
        // domain.
        var computerDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
        var computerNetBios = Environment.MachineName;
        var userDomain = GetUserDomainNameFromUser(user);
        var userName = GetUserNameFromUser(user);

        return new ComputerInfos(computerDomain, computerNetBios, userDomain, userName);
    }
    
    /// <summary>
    /// "CORP\alice" gives "CORP". A bare "alice", or a name with more than one backslash, gives an
    /// empty string.
    /// </summary>
    private static string GetUserDomainNameFromUser(string user)
    {
        var split = user.Split('\\');

        return split.Length == 2 ? split[0] : string.Empty;
    }

    /// <summary>
    /// "CORP\alice" gives "alice" and "alice" gives "alice". "a\b\c" gives an empty string, so
    /// together with the method above, a name with more than one backslash loses both parts.
    /// </summary>
    private static string GetUserNameFromUser(string user)
    {
        var split = user.Split('\\');

        return split.Length switch
        {
            1 => split[0],
            2 => split[1],
            _ => string.Empty
        };
    }

    /// <summary>
    ///     This method sends the information about the client's operating system and some security product
    ///     informations like Windows Antivirus or Firewall status or Secure Endpoint version.
    ///     The serialized data is sent in a JSON format.
    ///     <para />
    ///     Minimal success response example:
    ///     <code>{ "action": null, "hostchecking_token": "4d007a526", "status": 0 }</code>
    ///     <para />
    ///     Minimal error response example:
    ///     <code>{ "code": "6", "msg": "Bad host check token, please retry.", "status": -1 }</code>
    /// </summary>
    /// <param name="token">Cancellation token</param>
    /// <returns>A <see cref="BrivavikHostCheckResult">result</see> of the method</returns>
    /// <exception cref="BadRequestException">Thrown when BRIVAVIK rejects the request or the secure connection fails</exception>
    public async Task<BrivavikHostCheckResult> SendHostCheck(string username, string password, IHostBrivavikInfos brivavikInfos, SiteInfo siteInfo, CancellationToken token)
    {
        // Built from the site's certificate hash and session cookie, so TLS validation and
        // authentication state come from siteInfo instead of the defaults.
        using var httpClient = BrivavikHttpClient.Create(_logProvider, _translations, siteInfo.CertHash, siteInfo.SessionCookie, siteInfo.Address);

        // Only HTML and plain text are advertised. A server without host checking answers with an
        // HTML page, which is handled below as the unsupported case.
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/html"));
        httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/plain"));

        var parameters = brivavikInfos.ToUrlQueryArguments();
        if (!string.IsNullOrEmpty(username))
        {
            parameters.Add("user", username);
        }

        // The password is sent only when there is no session cookie, because an existing session
        // already authenticates the request.
        if (siteInfo.SessionCookie is null && !string.IsNullOrEmpty(password))
        {
            parameters.Add("pass", password);
        }

        using var content = new FormUrlEncodedContent(parameters);
        var uri = BrivavikHttpClient.BuildUrl(siteInfo.Address, siteInfo.Port, "auth/v1/sslvpn/hostchecking", new());
        // Only the part before '?' is logged, so any query arguments in the built URL stay out of
        // the log.
        _logger.LogDebugDump(
            "Sending HostCheck infos.",
            ("BrivavikUrl", uri.ToString().Split('?')[0])
        );
        
        HttpResponseMessage response;
        try
        {
            response = await httpClient.PostAsync(uri, content, token);
            // A non-success status throws an HttpRequestException that is not a secure-connection
            // error, so it falls through to the generic catch and becomes an InternalException.
            response.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException e) when (e.HttpRequestError == HttpRequestError.SecureConnectionError)
        {
            // The client records the last TLS validation failure. Its message and certificate
            // chain are serialized as JSON into the exception, so the caller can show the
            // certificate that was rejected.
            var error = httpClient.GetLastSslErrors();
            throw new BadRequestException(error.Error, JsonSerializer.Serialize(new SSLVPNCommon.Models.CertificateError { Message = error.Message, CertificateChain = error.Certificates }));
        }
        catch (TaskCanceledException e)
        {
            // HttpClient also reports its timeout as a TaskCanceledException, so a timeout is
            // mapped to the same cancellation error as a user cancel.
            _logger.LogDebug(e, "The HTTP request has been canceled.");
            throw new RequestTimeoutException(Error.BrivavikOperationCanceled, "Task canceled by user");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to send HTTP request.");
            throw new InternalException(Error.BrivavikInternalError, "Failed to send HTTP request");
        }

        // Checked before the JSON check: an HTML reply means the endpoint has no host checking. It
        // yields Supported = false with an empty token instead of an error.
        if (response.Content.Headers.ContentType?.MediaType == "text/html")
        {
            // Special case when hostcheck is missing
            _logger.LogDebug("Hostcheck unsupported.");
            return new BrivavikHostCheckResult { Supported = false, Token = string.Empty };
        }

        if (response.Content.Headers.ContentType?.MediaType != "application/json")
        {
            _logger.LogDump(
                ELogSeverity.Error,
                "Unhandled mime type while retrieving configuration file.",
                ("MediaType", response.Content.Headers.ContentType?.MediaType)
            );
            throw new InternalException(Error.BrivavikInternalError, $"Unhandled mime type while retrieving configuration file: {response.Content.Headers.ContentType?.MediaType}");
        }

        _logger.LogDebug("Response received, hostcheck supported.");
        var result = await response.Content.ReadAsStringAsync();
        return ParseSendHostCheckJsonResponse(result);
    }

    /// <summary>
    /// Returns the token when "hostchecking_token" is a non-empty string. Otherwise it reads "msg"
    /// and "code" and always ends by throwing. Invalid JSON makes JsonDocument.Parse throw before
    /// any of these branches is reached.
    /// </summary>
    private BrivavikHostCheckResult ParseSendHostCheckJsonResponse(string responseContent)
    {
        if (string.IsNullOrEmpty(responseContent))
        {
            throw new InternalException(Error.BrivavikInternalError, "Hostcheck request returned an empty string");
        }

        using var document = JsonDocument.Parse(responseContent);

        try
        {
            var result = document.RootElement.GetProperty("hostchecking_token").GetString();
            if (string.IsNullOrEmpty(result))
            {
                // An empty token is an InternalException, which is not a KeyNotFoundException, so
                // it escapes the catch below instead of being read as an error reply.
                throw new InternalException(Error.BrivavikInternalError, "Hostcheck request returned an empty string");
            }

            return new BrivavikHostCheckResult { Supported = true, Token = result };
        }
        catch (KeyNotFoundException e)
        {
            _logger.LogDebug(e, "Key not found in response from BRIVAVIK.");
            // if we haven't the hostcheck token, it's probably an error so we parse it
            _logger.LogError("No hostcheck token in response from BRIVAVIK.");

            string msg;
            Error error;
            try
            {
                msg = document.RootElement.GetProperty("msg").GetString() ?? "No message provided.";
                // The code arrives as a JSON string, so {"code": "6"} parses to 6. A number
                // outside FirewallErrorCode is mapped as null instead of being cast to an
                // undefined value.
                var rawCode = document.RootElement.GetProperty("code").GetString();

                if (int.TryParse(rawCode, out var code))
                {
                    FirewallErrorCode? firewallCode = Enum.IsDefined(typeof(FirewallErrorCode), code)
                            ? (FirewallErrorCode)code
                            : null;
                    error = firewallCode.MapFirewallErrorCodeToRequestStatus();
                    _logger.LogDebugDump("Received JSON error code.", ("Code", code), ("Msg", msg));
                }
                else
                {
                    _logger.LogDump(ELogSeverity.Error, "Unknown code in response from BRIVAVIK.", ("Code", rawCode));
                    // A code that is not an integer, or is null, cannot be mapped and falls back
                    // to the generic internal error.
                    error = Error.BrivavikInternalError;
                }
            }
            catch (KeyNotFoundException ex)
            {
                _logger.LogError(ex, "Error parsing response from BRIVAVIK");
                throw new InternalException(Error.BrivavikInternalError, "Error parsing response from BRIVAVIK");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected response from BRIVAVIK");
                throw new InternalException(Error.BrivavikInternalError, "\"Unexpected response from BRIVAVIK");
            }

            // Reached only when both "msg" and "code" were read. The server's message travels with
            // the mapped error to the caller.
            throw new BadRequestException(error, msg);
        }
    }

    /// <summary>
    /// Returns an empty SesInfos when the key cannot be opened, is missing or has no usable
    /// ProductVersion. A version is set only when the value is a non-blank string.
    /// </summary>
    private SesInfos GetSesInfo()
    {
        var sesInfos = new SesInfos();

        RegistryKey? sesKey;
        try {
            // Opened under ClassesRoot. A missing key gives null rather than an exception, and the
            // null-conditional reads below then treat SES as not installed.
            sesKey = Registry.ClassesRoot.OpenSubKey(SesKeyPath);
        }
        catch (Exception e)
        {
            _logger.LogDump(ELogSeverity.Error, e, "Failed to open SES registry key.", ("Key", SesKeyPath));
            return sesInfos;
        }
        
        var version = sesKey?.GetValue("ProductVersion") as string;
        sesKey?.Dispose();
        
        if (!string.IsNullOrWhiteSpace(version))
        {
            sesInfos.SesVersion = version;
        }
        else
        {
            _logger.LogDebugDump("Failed to read registry value 'ProductVersion', considering SES not installed.", ("Key", SesKeyPath));
            return sesInfos;
        }

        return sesInfos;
    }

    private const string ConfigKeyPath = @"SYSTEM\CurrentControlSet\Services\VelrabexSSLVPNService\Parameters";
    /// <summary>
    /// Read relative to HKEY_LOCAL_MACHINE in GetWindowsVersionInfo.
    /// </summary>
    private const string WindowsCurrentVersionKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    /// <summary>
    /// Read relative to HKEY_CLASSES_ROOT in GetSesInfo.
    /// </summary>
    private const string SesKeyPath = @"Software\Velrabex\SES Evolution\Agent";
    private const string SesRebootKeyPath = @"SYSTEM\CurrentControlSet\Services\EsaGuiSrvSvc\Parameters\Reboot";
}
