/*
 * Checks that a VPN configuration is a usable BRIVAVIK configuration, then runs one of three
 * operations: a joinability check, configuration retrieval or a host check. Retrieval and the host
 * check first look up a stored session cookie for SSO connections, keyed by firewall address,
 * configuration id and host user, and put it into the SiteInfo passed downstream. The joinability
 * check always passes no cookie. Validation failures throw BadRequestException before the
 * repository, host check or network is used. CheckBrivavikConfig is a lighter check that ties its
 * user requirement to the connection type, not to the configuration class.
 */
using Microsoft.Extensions.Logging;

using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;

using SSLVPNService.Models.Vpn.Configuration.Brivavik;
using SSLVPNService.Services.BRIVAVIK.Result;
using SSLVPNService.Services.BRIVAVIK.Interfaces;
using SSLVPNService.Extensions.Exceptions;
using SSLVPNService.BRIVAVIK.Interfaces;
using SSLVPNService.Storage.Sessions.Interfaces;

using SSLVPNCommon.Exceptions;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models.Vpn;

namespace SSLVPNService.Services.BRIVAVIK;

/// <summary>
/// Validates BRIVAVIK VPN configurations and hands them to the host check and configuration retrieval
/// components. Each public entry point repeats the same validation, so it fails with a bad request
/// before any network call.
/// </summary>
internal sealed class BrivavikService : IBrivavikService
{
	private readonly ILog _logger;
	private readonly IBrivavikVpnConfiguration _brivavikVpnConfiguration;
	private readonly IHostCheck _hostCheck;
	private readonly ISessionsRepository _sessionsRepository;

	public BrivavikService(INamedLoggerProvider loggerProvider, IBrivavikVpnConfiguration vpnConfiguration, IHostCheck hostCheck, ISessionsRepository sessionsRepository)
	{
		_logger = loggerProvider.GetLogger("BrivavikService");
		_brivavikVpnConfiguration = vpnConfiguration;
		_hostCheck = hostCheck;
		_sessionsRepository = sessionsRepository;

		_logger.LogDebugDump("Created.");
	}

	/// <summary>
	/// Only the address, port and certificate hash go downstream; SessionCookie stays null even for
	/// SSO configurations, so no stored session is looked up or sent.
	/// </summary>
	public async Task CheckBrivavikIsJoinable(Models.Vpn.Configuration.IVpnConfiguration vpnConfiguration, string hostUsername, CancellationToken token)
	{
		// A user is required unless the object is a BrivavikSsoConfiguration; null Credentials, a
		// null User and an empty User all count as missing.
		if(vpnConfiguration is not Models.Vpn.Configuration.Brivavik.BrivavikSsoConfiguration && string.IsNullOrEmpty(vpnConfiguration.Credentials?.User))
		{
			_logger.LogDump(ELogSeverity.Error, "User required for VPN operations.");
			throw new BadRequestException(Error.BrivavikBadConfig, "User required for VPN operations");
		}

		// This runs after the user check, so a non-BRIVAVIK configuration without a user is reported as
		// missing a user, not as a wrong configuration type.
		if(vpnConfiguration is not IBrivavikConfiguration brivavikConfig)
		{
			_logger.LogDump(ELogSeverity.Error, "BRIVAVIK configuration required for VPN operations.");
			throw new BadRequestException(Error.BrivavikBadConfig, "BRIVAVIK configuration required for VPN operations");
		}

		// Only the address is checked; port and certificate hash are passed on as given.
		if(string.IsNullOrEmpty(brivavikConfig.Address))
		{
			_logger.LogDump(ELogSeverity.Error, "BRIVAVIK configuration is missing required fields name or address.");
			throw new BadRequestException(Error.BrivavikBadConfig, "BRIVAVIK configuration is missing required fields name or address");
		}

		SiteInfo siteInfo = new SiteInfo()
		{
			Address = brivavikConfig.Address,
			Port = brivavikConfig.Port,
			CertHash = brivavikConfig.CertHash,
			SessionCookie = null,
		};

		await _brivavikVpnConfiguration.CheckBrivavikIsJoinable(hostUsername, siteInfo, token);
	}

	/// <summary>
	/// Runs the same three checks as CheckBrivavikIsJoinable, then requires a stored session cookie
	/// for ConnectionType.SSO before retrieving the configuration.
	/// </summary>
	public async Task<BrivavikRetrieveConfigResult> SetupBrivavik(Models.Vpn.Configuration.IVpnConfiguration vpnConfiguration, string hostUsername, CancellationToken token)
	{
		// Validate required fields
		if(vpnConfiguration is not Models.Vpn.Configuration.Brivavik.BrivavikSsoConfiguration && string.IsNullOrEmpty(vpnConfiguration.Credentials?.User))
		{
			_logger.LogDump(ELogSeverity.Error, "User required for VPN operations.");
			throw new BadRequestException(Error.BrivavikBadConfig, "User required for VPN operations");
		}

		if(vpnConfiguration is not IBrivavikConfiguration brivavikConfig)
		{
			_logger.LogDump(ELogSeverity.Error, "BRIVAVIK configuration required for VPN operations.");
			throw new BadRequestException(Error.BrivavikBadConfig, "BRIVAVIK configuration required for VPN operations");
		}

		if(string.IsNullOrEmpty(brivavikConfig.Address))
		{
			_logger.LogDump(ELogSeverity.Error, "BRIVAVIK configuration is missing required fields name or address.");
			throw new BadRequestException(Error.BrivavikBadConfig, "BRIVAVIK configuration is missing required fields name or address");
		}

		// The SSO decision here uses ConnectionType, not the configuration class that decided the
		// user check, so the two can disagree for one object. The repository is queried only for
		// SSO; every other connection type gets a null cookie.
		var sessionCookie = brivavikConfig.ConnectionType == ConnectionType.SSO ? await _sessionsRepository.GetSessionCookie(brivavikConfig.Address, brivavikConfig.Id, hostUsername) : null;
		if(brivavikConfig.ConnectionType == ConnectionType.SSO && sessionCookie is null)
		{
			_logger.LogDump(ELogSeverity.Error, "No session cookie found.");
			// Uses BrivavikAuthorizationCodeNeeded instead of BrivavikBadConfig, so a missing
			// session is reported apart from a bad configuration.
			throw new BadRequestException(Error.BrivavikAuthorizationCodeNeeded, "No session cookie found");
		}

		var siteInfo = new SiteInfo()
		{
			Address = brivavikConfig.Address,
			Port = brivavikConfig.Port,
			CertHash = brivavikConfig.CertHash,
			SessionCookie = sessionCookie,
		};

		// An SSO configuration may come without credentials: its session stands for them.
		return await _brivavikVpnConfiguration.RetrieveConfig(hostUsername, brivavikConfig.Credentials?.User ?? sessionCookie?.Login, brivavikConfig.Credentials?.Password, siteInfo, token);
	}

	/// <summary>
	/// Validates like SetupBrivavik, gathers local host information, sends it with the credentials
	/// to the firewall and returns the login pair to use afterwards.
	/// </summary>
	public async Task<BrivavikHostCheckResult> DoHostCheck(Models.Vpn.Configuration.IVpnConfiguration vpn, string hostUsername, bool userCanBeAdministrator, CancellationToken token)
	{
		if(vpn is not Models.Vpn.Configuration.Brivavik.BrivavikSsoConfiguration && string.IsNullOrEmpty(vpn.Credentials?.User))
		{
			_logger.LogDump(ELogSeverity.Error, "User required for VPN operations.");
			throw new BadRequestException(Error.BrivavikBadConfig, "User required for VPN operations");
		}

		if(vpn is not IBrivavikConfiguration brivavikConfig)
		{
			_logger.LogDump(ELogSeverity.Error, "BRIVAVIK configuration required for VPN operations.");
			throw new BadRequestException(Error.BrivavikBadConfig, "BRIVAVIK configuration required for VPN operations");
		}
		
		if(string.IsNullOrEmpty(brivavikConfig.Address))
		{
			_logger.LogDump(ELogSeverity.Error, "BRIVAVIK configuration is missing required fields name or address.");
			throw new BadRequestException(Error.BrivavikBadConfig, "BRIVAVIK configuration is missing required fields name or address");
		}

		var sessionCookie = brivavikConfig.ConnectionType == ConnectionType.SSO ? await _sessionsRepository.GetSessionCookie(brivavikConfig.Address, brivavikConfig.Id, hostUsername) : null;
		if(brivavikConfig.ConnectionType == ConnectionType.SSO && sessionCookie is null)
		{
			_logger.LogDump(ELogSeverity.Error, "No session cookie found.");
			throw new BadRequestException(Error.BrivavikAuthorizationCodeNeeded, "No session cookie found");
		}

		// Runs only after every configuration check and the cookie lookup have passed, so a bad
		// request never triggers the local host inspection. A null HostBrivavikInfos signals
		// failure, and Message carries the reason.
		var hostCheckResult = _hostCheck.MakeHostCheck(hostUsername, userCanBeAdministrator);
		if(hostCheckResult.HostBrivavikInfos is null)
		{
			_logger.LogDump(ELogSeverity.Error, "Failed to get host infos.", new { Config = vpn, Error = hostCheckResult.Message });
			throw new InternalException(Error.BrivavikCertificateVerificationFailed, $"Failed to get host infos: {hostCheckResult.Message}");
		}

		// String concatenation treats a null part as empty: password "abc" and one-time password
		// "123" give "abc123", a missing one-time password gives "abc", and no credentials at all
		// give an empty string, never null.
		var password = brivavikConfig.Credentials?.Password + brivavikConfig.Credentials?.OneTimePassword;

		var siteInfo = new SiteInfo()
		{
			Address = brivavikConfig.Address,
			Port = brivavikConfig.Port,
			CertHash = brivavikConfig.CertHash,
			SessionCookie = sessionCookie,
		};

		// The user can be null here for an SSO configuration; the session cookie in siteInfo is
		// then sent with the request.
		var result = await _hostCheck.SendHostCheck(brivavikConfig.Credentials?.User, password, hostCheckResult.HostBrivavikInfos, siteInfo, token);
		// An SSO session logs in to OpenVPN with the session's login and the host check token.
		return new BrivavikHostCheckResult
		{
			Token = result.Token,
			Supported = result.Supported,
			Username = sessionCookie?.Login ?? brivavikConfig.Credentials?.User,
			Password = sessionCookie is null ? password : result.Token,
		};
	}

	/// <summary>
	/// Logs nothing and calls neither the repository nor the network. It requires a BRIVAVIK
	/// configuration with an address, and a user only when ConnectionType is Password; other
	/// connection types pass without credentials.
	/// </summary>
	public void CheckBrivavikConfig(Models.Vpn.Configuration.IVpnConfiguration config) {
		if(config is not IBrivavikConfiguration brivavikConfig) {
			throw new BadRequestException(Error.BrivavikBadConfig, "No BRIVAVIK configuration provided");
		}
		
		if(string.IsNullOrEmpty(brivavikConfig.Address)) {
			throw new BadRequestException(Error.BrivavikBadConfig, "BRIVAVIK configuration is incomplete");
		}
		
		if(brivavikConfig.ConnectionType == ConnectionType.Password && string.IsNullOrEmpty(brivavikConfig.Credentials?.User)) {
			throw new BadRequestException(Error.BrivavikBadConfig, "No username provided");
		}
	}
}
