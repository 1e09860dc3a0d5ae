/*
 * Exchanges a login, code verifier and authorization code for a BRIVAVIK session cookie by posting
 * them to the firewall, then saves the cookie through the sessions repository. GetSessionCookie
 * turns every error from the HTTP call or from cookie parsing into a failed Result that holds an
 * UnprocessableEntityException. Certificate problems are reported as JSON with the message and
 * certificate chain. Listing and deleting pass straight through to the repository, and listing
 * converts stored cookies to SafeSessionCookie on the way out.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Text.Json;

using LanguageExt.Common;

using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;

using SSLVPNCommon.ApiServices.Sessions.Requests;
using SSLVPNCommon.Models.Session;
using SSLVPNCommon.Models;
using CertificateError = SSLVPNCommon.Models.CertificateError;
using SSLVPNService.Lang;
using SSLVPNService.Services.BRIVAVIK.Result;
using static SSLVPNCommon.Extensions.Exceptions.Error;
using SSLVPNService.BRIVAVIK;
using SSLVPNService.Extensions.Exceptions;
using SSLVPNService.Services.Sessions.Interfaces;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNService.Storage.Sessions.Interfaces;

namespace SSLVPNService.Services.Sessions;

/// <summary>
/// Fetches BRIVAVIK session cookies from the firewall, stores them, and exposes only the
/// SafeSessionCookie view, which has no cookie value.
/// </summary>
public class SessionsService : ISessionsService
{
	private readonly ISessionsRepository _sessionsRepository;
	private readonly INamedLoggerProvider _loggerProvider;
	private readonly ITranslations _translations;
	private readonly ILog _logger;

	public SessionsService(ISessionsRepository sessionsRepository, INamedLoggerProvider loggerProvider, ITranslations translations)
	{
		_sessionsRepository = sessionsRepository;
		_loggerProvider = loggerProvider;
		_translations = translations;

		_logger = loggerProvider.GetLogger(GetType().Name);
	}


	/// <summary>
	/// Update the session cookie for a given entry.
	/// </summary>
	public async Task<Result<SafeSessionCookie>> UpdateSessionCookie(SessionUpdateRequest request)
	{
		// Saving happens only on success; on failure nothing is saved, and Map passes the error
		// through unchanged.
		var sessionCookieResult = await GetSessionCookie(request.EntryId, request.FirewallAddress, request.Port, request.CertHash, request.Login, request.CodeVerifier, request.AuthorizationCode);

		if (sessionCookieResult.IsSuccess)
		{
			// The throwing branch of Match cannot run because IsSuccess was checked first; Match
			// only unwraps the value.
			await _sessionsRepository.SaveSessionCookie(sessionCookieResult.Match(cookie => cookie, ex => throw ex));
		}

		return sessionCookieResult.Map(cookie => new SafeSessionCookie
		{
			Address = cookie.Address,
			Login = cookie.Login,
			EntryId = cookie.EntryId,
			Expires = cookie.Expires
		});
	}

	public async Task<Result<IEnumerable<SafeSessionCookie>>> GetSessionCookies(string user)
	{
		// Select is deferred, so each SafeSessionCookie is built when the caller enumerates the
		// result, and again on every new enumeration. This method always returns a success.
		IEnumerable<SafeSessionCookie> safeSessionCookies = (await _sessionsRepository.GetSessionCookies(user)).Select(cookie => new SafeSessionCookie
		{
			Address = cookie.Address,
			Login = cookie.Login,
			EntryId = cookie.EntryId,
			Expires = cookie.Cookie.Expires
		});

		return new Result<IEnumerable<SafeSessionCookie>>(safeSessionCookies);
	}

	public async Task<Result<bool>> DeleteSessionCookie(SafeSessionCookie sessionCookie)
	{
		return await _sessionsRepository.DeleteSessionCookie(sessionCookie);
	}

	private async Task<Result<SessionCookie>> GetSessionCookie(int? entryId, string firewallAddress, int? port, string certHash, string login, string codeVerifier, string authorizationCode)
	{
		// The three values are sent as form-encoded fields in the POST body.
		var bodyContentf = new Dictionary<string, string>
		{
			{ "login", login },
			{ "code_verifier", codeVerifier },
			{ "authorization_code", authorizationCode }
		};

		var uri = BrivavikHttpClient.BuildUrl(firewallAddress, port, "/auth/v1/sslvpn/cookie");

		_logger.LogDebugDump("Getting sesssion cookie.", new { Login = login, Uri = uri });

		// Declared before the try, so the client is still alive inside the catch blocks, where
		// GetLastSslErrors is read; it is disposed when the method returns.
		using var client = BrivavikHttpClient.Create(_loggerProvider, _translations, certHash);
		try
		{
			using var encodedContent = new FormUrlEncodedContent(bodyContentf);

			using var response = await client.PostAsync(uri, encodedContent);
			// A non-success status throws HttpRequestException; unless that reports a secure
			// connection error, it ends in the general catch.
			response.EnsureSuccessStatusCode();

			// ParseCookie throws InvalidOperationException when no BRIVAVIK cookie is present, and
			// that also ends in the general catch.
			var cookie = ParseCookie(response, _logger);
			var sessionCookie = new SessionCookie
			{
				Cookie = cookie,
				Address = firewallAddress,
				Login = login,
				EntryId = entryId,
			};
			return new Result<SessionCookie>(sessionCookie);
		}
		catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.SecureConnectionError)
		{
			var certError = client.GetLastSslErrors();
			var certErrorAsJson = JsonSerializer.Serialize(new CertificateError { Message = certError.Message, CertificateChain = certError.Certificates });

			_logger.LogDump(ELogSeverity.Error, "Error while retrieving session cookie.", new { Error = certError.Error, Message = certErrorAsJson });
			// A hash mismatch is reported as a failed verification.
			if (certError.Error == BrivavikCertificateHashMismatch)
			{
				return new Result<SessionCookie>(new UnprocessableEntityException(BrivavikCertificateVerificationFailed, certErrorAsJson));
			}
			else if (certError.Error == BrivavikCertificateVerificationNeedValidation)
			{
				// Only this case keeps its own error code; every certificate error other than this
				// one maps to BrivavikCertificateVerificationFailed.
				return new Result<SessionCookie>(new UnprocessableEntityException(BrivavikCertificateVerificationNeedValidation, certErrorAsJson));
			}
			else
			{
				return new Result<SessionCookie>(new UnprocessableEntityException(BrivavikCertificateVerificationFailed, certErrorAsJson));
			}
		}
		catch(Exception ex)
		{
			_logger.LogDump(ELogSeverity.Error, ex, "Error while retrieving session cookie.");
			// HTTP status failures, parsing failures and any other error get the same code as a
			// certificate failure and a generic message; details go only to the log.
			return new Result<SessionCookie>(new UnprocessableEntityException(BrivavikCertificateVerificationFailed, "Internal error when trying to get session cookie"));
		}
	}

	/// <summary>
	/// Builds a Cookie from the matching Set-Cookie header; Domain comes from the request's host,
	/// not from the header.
	/// </summary>
	private static Cookie ParseCookie(HttpResponseMessage response, ILog logger)
	{
		if (!response.Headers.TryGetValues("Set-Cookie", out var cookies))
		{
			logger.LogDump(ELogSeverity.Error, "Session cookie not found in response headers.");
			throw new InvalidOperationException("Session cookie not found in response headers");
		}

		// Only the first Set-Cookie header that contains "BRIVAVIK_USER=" is used. Other cookies are
		// ignored.
		var brivavikCookie = cookies.FirstOrDefault(c => c.Contains("BRIVAVIK_USER="));
		if (brivavikCookie is null)
		{
			logger.LogDump(ELogSeverity.Error, "BRIVAVIK session cookie not found in response headers.");
			throw new InvalidOperationException("BRIVAVIK session cookie not found in response headers");
		}

		var cookieHeader = Microsoft.Net.Http.Headers.SetCookieHeaderValue.Parse(brivavikCookie);
		var cookieValue = new Cookie(cookieHeader.Name.ToString(), cookieHeader.Value.ToString())
		{
			Domain = response.RequestMessage?.RequestUri?.Host,
			Path = cookieHeader.Path.ToString(),
			Secure = cookieHeader.Secure,
			HttpOnly = cookieHeader.HttpOnly
		};

		// Only Max-Age sets an expiry, counted from local time: Max-Age=3600 gives one hour after
		// the moment of parsing. Without Max-Age, Expires keeps the Cookie default.
		if (cookieHeader.MaxAge is not null)
		{
			cookieValue.Expires = DateTime.Now.Add(cookieHeader.MaxAge.Value);
		}

		// Logs the cookie's attributes but not its value.
		logger.LogDebugDump("Got BRIVAVIK session cookie.", new
		{
			cookieValue.Name,
			cookieValue.Domain,
			cookieValue.Path,
			cookieValue.Secure,
			cookieValue.HttpOnly,
			cookieValue.Expires
		});

		return cookieValue;
	}
}
