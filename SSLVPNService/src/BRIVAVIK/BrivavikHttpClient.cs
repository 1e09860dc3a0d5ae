/*
 * An HttpClient subclass whose TLS handshake accepts a server certificate when the platform
 * reports no policy errors or when its SHA-256 hash equals a pinned value, and otherwise records
 * why it was rejected. Create builds the instance and its own SocketsHttpHandler, binds the
 * instance's validation callback into that handler, limits protocols to TLS 1.2 and 1.3, and can
 * seed a cookie container with a session cookie. The callback writes _certError, _lastErrors and
 * _certificateChain. GetLastSslErrors reads them afterwards, so its result reflects the most
 * recent callback run on this client.
 */
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Http.Extensions;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models.Session;
using SSLVPNService.Lang;
using SSLVPNService.Services.BRIVAVIK.Result;

namespace SSLVPNService.BRIVAVIK;

public sealed class BrivavikHttpClient : HttpClient
{
    private readonly ILog _logger;
    private readonly string _certHash;
    /// <summary>
    /// Translated rejection reasons; being a set, the same reason reported by several chain
    /// elements appears once.
    /// </summary>
    private readonly HashSet<string> _lastErrors = [];
    private readonly ITranslations _translations;
    private Error? _certError;
    /// <summary>
    /// DER-encoded certificates of the presented chain, captured only when a rejection was
    /// classified, and handed back so the chain can be shown for manual validation.
    /// </summary>
    private List<byte[]> _certificateChain = [];
    /// <summary>
    /// Attached to the handler only when Create receives a session cookie.
    /// </summary>
    private readonly CookieContainer _cookieContainer = new();

    private BrivavikHttpClient(INamedLoggerProvider loggerProvider, SocketsHttpHandler httpsHandler, string certHash,
        ITranslations translations)
        : base(httpsHandler)
    {
        _logger = loggerProvider.GetLogger(nameof(BrivavikHttpClient));
        _certHash = certHash;
        _translations = translations;
    }

    /// <summary>
    /// The handler is created first and the callback is bound after construction because the
    /// callback is an instance method. A non-null sessionCookie requires a non-empty address or
    /// ArgumentException is thrown, although address is not otherwise used here.
    /// </summary>
    public static BrivavikHttpClient Create(
        INamedLoggerProvider loggerProvider,
        ITranslations translations,
        string certHash,
        SessionCookie sessionCookie = null,
        string address = null)
    {
        // Do not use "using" for handlers
        var socketHttpHandler = new SocketsHttpHandler();
        var client = new BrivavikHttpClient(loggerProvider, socketHttpHandler, certHash, translations);

        socketHttpHandler.SslOptions.RemoteCertificateValidationCallback = client.ValidateServerCertificate;
        socketHttpHandler.SslOptions.EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;

        if (sessionCookie is not null)
        {
            ArgumentException.ThrowIfNullOrEmpty(address);

            socketHttpHandler.UseCookies = true;
            socketHttpHandler.CookieContainer = client._cookieContainer;

            client._cookieContainer.Add(sessionCookie.Cookie);
        }

        return client;
    }

    /// <summary>
    /// Port falls back to 443 when null; the query arguments are URL-encoded by QueryBuilder before
    /// being set on the URI.
    /// </summary>
    public static Uri BuildUrl(string address, int? port, string baseUrl, Dictionary<string, string>? queryArguments = null)
    {
        var uriBuilder = new UriBuilder("https", address, port ?? 443, baseUrl);

        if (queryArguments is not null)
        {
            var query = new QueryBuilder(queryArguments);
            uriBuilder.Query = query.ToString();
        }

        return uriBuilder.Uri;
    }

    private bool ValidateServerCertificate(
        object sender,
        X509Certificate certificate,
        X509Chain chain,
        SslPolicyErrors sslPolicyErrors)
    {
        // Reset on every handshake so that reasons from an earlier connection never leak into this
        // one.
        _lastErrors.Clear();
        _certError = null;

        if (sslPolicyErrors == SslPolicyErrors.None)
        {
            return true;
        }

        // GetCertHashString yields uppercase hex without separators, so the pinned value has to be
        // in the same form to match. Without a certificate there is nothing to compare.
        var certHash = certificate?.GetCertHashString(HashAlgorithmName.SHA256);
        // A pinned hash match overrides every policy error; the comparison is ordinal and
        // case-sensitive.
        if (certHash is not null && _certHash == certHash)
        {
            return true;
        }

        // Equality tests the flags value exactly, so combined flags such as a name mismatch
        // together with chain errors go to the chain-status branch, where no name-mismatch message
        // is added.
        if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateNotAvailable)
        {
            _logger.LogDebugDump("No remote certificate");
            _certError = Error.BrivavikCertificateVerificationFailed;
        }
        else if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch)
        {
            _certError = Error.BrivavikCertificateVerificationNeedValidation;
            _lastErrors.Add(_translations.CertificateNameMismatchError);
        }
        else
        {
            var unhandledErrorEncountered = false;
            foreach (var chainStatus in chain.ChainStatus)
            {
                switch (chainStatus.Status)
                {
                    case X509ChainStatusFlags.NotTimeValid:
                        _certError = Error.BrivavikCertificateVerificationNeedValidation;
                        _lastErrors.Add(_translations.CertificateExpiredError);
                        break;

                    case X509ChainStatusFlags.NotValidForUsage:
                        _certError = Error.BrivavikCertificateVerificationNeedValidation;
                        _lastErrors.Add(_translations.CertificateKeyUsageNotConform);
                        break;

                    case X509ChainStatusFlags.UntrustedRoot:
                        _certError = Error.BrivavikCertificateVerificationNeedValidation;
                        _lastErrors.Add(_translations.CertificateNotRecognizedError);
                        break;

                    case X509ChainStatusFlags.PartialChain:
                        _certError = Error.BrivavikCertificateVerificationNeedValidation;
                        _lastErrors.Add(_translations.CertificatePartialChainError);
                        break;

                    case X509ChainStatusFlags.NoError:
                        // Not an actual error
                        break;

                    // Any unrecognised status turns the outcome into a hard failure: the messages
                    // are cleared and the loop stops, so later known statuses cannot add messages
                    // back.
                    default:
                        unhandledErrorEncountered = true;
                        _logger.LogDebugDump("An unhandled error has been encountered with certificate",
                            "Status",
                            chainStatus.Status,
                            "StatusInformation",
                            chainStatus.StatusInformation);
                        _certError = Error.BrivavikCertificateVerificationFailed;
                        _lastErrors.Clear();
                        break;
                }

                if (unhandledErrorEncountered)
                    break;
            }
        }

        // If every chain status is NoError, _certError stays null and the stored chain from an
        // earlier handshake is not replaced.
        if (_certError is not null)
        {
            _certificateChain = chain.ChainElements
                .Select(x => x.Certificate.Export(X509ContentType.Cert))
                .ToList();
        }

        return false;
    }

    /// <summary>
    /// Hard failure or no messages yields VerificationFailed with an empty message and no
    /// certificates. One message is returned as is. Several messages give the translated header
    /// followed by " :" and one "     - reason" line each, e.g. an expired certificate with an
    /// untrusted root produces two bullet lines.
    /// </summary>
    internal BrivavikCertificateError GetLastSslErrors()
    {
        if (_certError is Error.BrivavikCertificateVerificationFailed || _lastErrors.Count == 0)
        {
            return new BrivavikCertificateError
            {
                Error = Error.BrivavikCertificateVerificationFailed,
                Message = string.Empty,
                Certificates = []
            };
        }

        if (_lastErrors.Count == 1)
        {
            return new BrivavikCertificateError
            {
                Error = Error.BrivavikCertificateVerificationNeedValidation,
                Message = _lastErrors.First(),
                Certificates = _certificateChain
            };
        }

        var errorMessage = new StringBuilder(_translations.CertificateError);
        errorMessage.Append(" :").AppendLine();

        foreach (var message in _lastErrors)
        {
            errorMessage.Append("     - ").Append(message).AppendLine();
        }

        return new BrivavikCertificateError
        {
            Error = Error.BrivavikCertificateVerificationNeedValidation,
            Message = errorMessage.ToString(),
            Certificates = _certificateChain
        };
    }
}
