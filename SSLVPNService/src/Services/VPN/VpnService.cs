/*
 * Runs one VPN tunnel at a time for the service and reports its status to the client sessions that
 * poll it. ConnectVpnAsync checks under the lock whether the request needs a new tunnel. If so, it
 * shuts down the old handler, picks credential, configuration and password sources by connection
 * type, and builds an OpenVpnHandler. It then queues the credentials, starts the handler loop and
 * polls until the tunnel is up, fails or times out. GetVpnStatus turns handler snapshots into a
 * VpnStatus and caches both, so a poll with an unchanged status returns the cached value. Handler
 * callbacks queue up and down scripts per session user, which GetUserScriptToExecute hands out one
 * at a time, and raise the tunnel events.
 */
using SSLVPNCommon;
using SSLVPNCommon.Exceptions;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Models.Vpn;
using SSLVPNService.Configuration;
using SSLVPNService.Extensions.Exceptions;
using SSLVPNService.Models.IPCPeer;
using SSLVPNService.Models.Vpn.Configuration;
using SSLVPNService.Models.Vpn.Configuration.Openvpn;
using SSLVPNService.Models.Vpn.Configuration.Brivavik;
using SSLVPNService.Services.Settings.Interfaces;
using SSLVPNService.Services.BRIVAVIK.Interfaces;
using SSLVPNService.Services.VPN.Interfaces;
using SSLVPNService.Storage;
using SSLVPNService.Storage.Sessions.Interfaces;
using SharedFilesLocation;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using OpenVpnKeyExpiration = SSLVPNService.Services.VPN.OpenVpnKeyExpiration;

namespace SSLVPNService.Services.VPN;

internal sealed class VpnService : IVpnService, IDisposable
{
	private readonly INamedLoggerProvider _logProvider;
	private readonly ILog _logger;
	private readonly IBrivavikService _brivavikService;
	private readonly ISettingsService _settingsService;
	private readonly IFilesPermissions _filesPermissions;
	private readonly OpenvpnSettings _openVpnConfiguration;
	private readonly ISessionsRepository _sessionsRepository;
	private readonly object _syncRoot = new();
	/// <summary>
	/// Up and down scripts waiting for each session user, keyed by user name with the default
	/// ordinal comparer. EnqueueScript fills them from handler callbacks and GetUserScriptToExecute
	/// drains them, both under _syncRoot.
	/// </summary>
	private readonly Dictionary<string, Queue<VpnScriptContent>> _scriptsToExecute = [];
	/// <summary>
	/// The handler snapshot last turned into _lastReturnedVpnStatus. GetVpnStatus compares against
	/// it to skip rebuilding, and ShutdownOpenVpnAsync clears it so that the next poll rebuilds.
	/// </summary>
	private OpenvpnHandlerStatus? _lastOpenvpnHandlerStatus;
	/// <summary>
	/// Status handed back to the owner's polls; it starts as NotConnected with no Id.
	/// ShutdownOpenVpnAsync edits it in place rather than replacing it.
	/// </summary>
	private VpnStatus _lastReturnedVpnStatus = new()
	{
		OpenvpnState = OpenvpnState.NotConnected,
	};

	private IVpnConfiguration? _configuration; //  protected with syncRoot
	private PeerData? _currentPeerData; //  protected with syncRoot
	/// <summary>
	/// Credential source chosen by the last connect that rebuilt the tunnel. It is given to that
	/// handler, and later connects that reuse the handler still enqueue their credentials into it.
	/// </summary>
	private IVpnServiceGetCredentials? _serviceCredentials;
	/// <summary>
	/// The running handler. ConnectVpnAsync swaps it in with Interlocked.Exchange, and
	/// ShutdownOpenVpnUnsafeAsync takes it out before disposal; neither step holds _syncRoot.
	/// </summary>
	private OpenVpnHandler? _openVpnHandler;

	public VpnService(
		INamedLoggerProvider loggerProvider,
		IBrivavikService brivavikService,
		ISettingsService settingsService,
		IFilesPermissions filesPermissions,
		OpenvpnSettings openVpnConfiguration,
		LocalFiles localFiles,
		ISessionsRepository sessionsRepository)
	{
		// The provider is kept so that each credential, configuration and handler object built per
		// connection can be given its own logger.
		_logProvider = loggerProvider;
		_logger = loggerProvider.GetLogger(nameof(VpnService));
		_brivavikService = brivavikService;
		_settingsService = settingsService;
		_filesPermissions = filesPermissions;
		_openVpnConfiguration = openVpnConfiguration;
		_sessionsRepository = sessionsRepository;
		_logger.LogDebugDump("Created.");
	}

	/// <summary>
	/// Connects, or reuses, the tunnel for config on behalf of peerData's user, and returns the
	/// status once the first connection attempt settles. Credential, enqueue and connection
	/// failures come back as a faulted Result instead of being thrown.
	/// </summary>
	public async Task<LanguageExt.Common.Result<VpnStatus>> ConnectVpnAsync(IVpnConfiguration config, PeerData peerData, CancellationToken token)
	{
		// Writes the default into config itself, so the caller's object also ends up with
		// ConnectionType Brivavik.
		config.ConnectionType ??= ConnectionType.Brivavik;

		// If the user is changed, we need to close the VPN connection
		var mustReplaceVpnConnection = false;

		lock (_syncRoot)
		{
			// The tunnel is rebuilt when there is no previous peer or handler, the stored user
			// name is empty, the peer user differs, the configuration differs, the credential
			// user differs, or the gateway refused the handler's login (that attempt is over).
			// Only a repeated request with the same peer user, configuration and credential user
			// reuses the running handler. User names are compared ordinally, so a change in
			// letter case counts as a new user.
			if (_currentPeerData == null || _openVpnHandler == null
				|| string.IsNullOrEmpty(_currentPeerData.UserName) || _configuration == null
				|| !string.Equals(_currentPeerData.UserName, peerData.UserName, StringComparison.Ordinal)
				|| !_configuration.IsEqual(config)
				|| !string.Equals(_configuration.Credentials?.User, config.Credentials?.User, StringComparison.Ordinal)
				|| _openVpnHandler.GetOpenvpnStatus().LastException?.Error is Error.BrivavikAuthenticationFailed or Error.BrivavikMissingCredentials)
			{
				// The new config and peer are recorded before the old tunnel is shut down.
				// GetVpnOwner therefore already reports the new user while the shutdown below
				// runs.
				mustReplaceVpnConnection = true;

				_configuration = config;
				_currentPeerData = peerData;

				// Only the Id is set here; the shutdown that follows resets the error fields of
				// the cached status.
				_lastReturnedVpnStatus.Id = config.Id;
			}
		}

		// If user is changed, Close the VPN connection (otherwise there will be a warning if we use a different user
		// Because a warning will be displayed, and user action will be needed).
		if (mustReplaceVpnConnection)
		{
			_logger.Log(ELogSeverity.Info, "Closing any previous connection");
			// resettingReturnedStatus clears the old tunnel's errors, TOTP flag and cached
			// snapshot, so the first poll of the new handler builds a fresh status.
			await ShutdownOpenVpnAsync(OpenvpnState.ExitingUserChanged, resettingReturnedStatus: true);
			_logger.Log(ELogSeverity.Info, "previous connection has been closed");

			OpenvpnSettings.CleanConfiguration();

			IVpnServiceGetOpenVpnPassword getOpenVpnCredentialsFallbackClass;

			// The credential source is picked in this order: the session cookie for SSO configs,
			// then OTP-enabled credentials, then plain credentials. A non-SSO config without
			// credentials ends the call with OpenVpnMissingCredentials; by then the old tunnel is
			// already shut down and no new handler exists.
			if (config is BrivavikSsoConfiguration)
			{
				_serviceCredentials = new VpnServiceGetCredentialsCookieSession(
					(BrivavikSsoConfiguration)config,
					_sessionsRepository,
					peerData.UserName,
					_logProvider);
			}
			else if (config.Credentials?.OneTimePasswordEnabled == true)
			{
				_serviceCredentials = new VpnServiceGetCredentialsPasswordWithOtp(config.Credentials, _logProvider);
			}
			else if (config.Credentials != null)
			{
				_serviceCredentials = new VpnServiceGetCredentialsPassword(config.Credentials, _logProvider);
			}
			else
			{
				return
					new LanguageExt.Common.Result<VpnStatus>(
						new BadRequestException(Error.OpenVpnMissingCredentials, "User or password are missing"));
			}

			// Stays null for a local profile, so only firewall connections get a key expiration
			// tracker.
			OpenVpnKeyExpiration? expirationFile = null;
			IVpnServiceGetConfig getConfigFallbackClass;

			// Both firewall types fetch their settings from the firewall, get the OpenVPN password
			// through the host check, and track key expiry. Only a local profile reads its
			// password from the .ovpn file. A config with no ConnectionType was set to Brivavik at the
			// top, so it takes the firewall branch.
			if (config.ConnectionType == ConnectionType.Brivavik
				|| config.ConnectionType == ConnectionType.BrivavikSsoConnection)
			{
				_logger.Log(ELogSeverity.Info, "Checking BRIVAVIK input config");
				getConfigFallbackClass = new VpnServiceGetConfigFromBrivavik(_logProvider, peerData.UserName, _brivavikService);
				getOpenVpnCredentialsFallbackClass = new VpnServiceGetOpenVpnPasswordFromHostCheck(_logProvider,
					_brivavikService,
					peerData.UserName,
					peerData.UserCanBeAdministrator);
				expirationFile = new OpenVpnKeyExpiration(_logProvider);
			}
			else if (config is OpenvpnConfiguration)
			{
				getConfigFallbackClass = new VpnServiceGetConfigOpenVpn(_logProvider, _openVpnConfiguration);
				getOpenVpnCredentialsFallbackClass = new VpnServiceGetOpenVpnPasswordOvpnFile(_logProvider);
			}
			else
			{
				// Reached by a config that is neither a firewall type nor an OpenvpnConfiguration,
				// for example ConnectionType.Openvpn set on another config class.
				// _serviceCredentials has already been replaced when this return runs.
				_logger.Log(ELogSeverity.Error, "Connection type not implemented");
				return
					new LanguageExt.Common.Result<VpnStatus>(
						new BadRequestException(Error.InvalidInput, "Connection type not implemented."));
			}

			// A concurrent connect may have set its own handler since the shutdown above; that one
			// is closed rather than left running.
			var previousHandler = Interlocked.Exchange(ref _openVpnHandler,
				new OpenVpnHandler(_logProvider,
					peerData.UserName,
					_serviceCredentials,
					getOpenVpnCredentialsFallbackClass,
					getConfigFallbackClass,
					expirationFile,
					config,
					_settingsService,
					_filesPermissions,
					new OpenVpnTunnelHandlerEvents(OnOpenvpnTunnelUp, OnOpenvpnTunnelDown),
					new ConnectionHandlerEvents(OnConnectionUp, OnConnectionDown)));
			// Disposing after the exchange keeps _openVpnHandler pointing at the new handler while
			// the displaced one closes.
			if (previousHandler != null)
			{
				await previousHandler.DisposeAsync();
			}
		}

		// If the config contains a user and password, enqueue them to OpenVpnHandler
		if (config.Credentials != null && _serviceCredentials != null)
		{
			try
			{
				// Runs whether or not the tunnel was rebuilt, handing config.Credentials to
				// whichever credential source is current.
				await _serviceCredentials.Enqueue(config.Credentials);
			}
			catch (BadRequestException ex) when (ex.Error == Error.SessionIdNotFound)
			{
				// can be ignored, because it is useless data
			}
			catch (BadRequestException ex)
			{
				_logger.LogDump(ELogSeverity.Warn,
					"Failed to enqueue credential",
					"Error",
					ex.Error,
					"Message",
					ex.Message);
				// The error code and message are kept but wrapped in a new BadRequestException, so
				// the original stack trace is not returned.
				return
					new LanguageExt.Common.Result<VpnStatus>(
						new BadRequestException(ex.Error, ex.Message));
			}
			catch (Exception ex)
			{
				_logger.Log(ELogSeverity.Error, ex, "Failed to enqueue credential");
				return
					new LanguageExt.Common.Result<VpnStatus>(
						new InternalException(Error.UnknownError, "Failed to enqueue credential"));
			}
		}

		try
		{
			// Null here only if another call has shut the handler down since it was created. In
			// that case the monitor below just waits out its rounds and ends in a timeout.
			if (_openVpnHandler != null)
			{
				await _openVpnHandler.StartMainLoop(config, token);
			}

			// The monitor throws on every failure, so getting past it means the tunnel reported
			// Connected with the handler fully running.
			await MonitorFirstVpnConnectionAsync(token);
		}
		catch (MeshTechnicalException ex)
		{
			// Exceptions of this type go back to the caller as they are. Any other exception
			// becomes OpenVpnConnectionFailed carrying the original message.
			return new LanguageExt.Common.Result<VpnStatus>(ex);
		}
		catch (Exception ex)
		{
			_logger.Log(ELogSeverity.Error, ex, "Unexpected exception while connecting vpn");
			return
				new LanguageExt.Common.Result<VpnStatus>(
					new InternalException(Error.OpenVpnConnectionFailed, ex.Message));
		}

		// Goes through the normal poll path, so the result is filtered by owner and cached like
		// any other poll.
		return GetVpnStatus(peerData.UserName);
	}

	/// <summary>
	/// Raised by OnConnectionUp, one of the callbacks each handler receives at construction.
	/// </summary>
	public event EventHandler? VpnTunnelUp;

	/// <summary>
	/// Raised by OnConnectionDown, the matching callback for the connection going away.
	/// </summary>
	public event EventHandler? VpnTunnelClosed;

	/// <summary>
	/// Builds a VpnStatus from one handler snapshot; the caller must hold _syncRoot, because this
	/// reads _scriptsToExecute and _configuration. A closed management interface reports
	/// NotConnected whatever OpenVPN state the handler saw last. Handler errors surface only while
	/// OpenVPN is not running; otherwise, with OTP enabled, TotpNeeded follows key expiry and the
	/// two credential-waiting states.
	/// </summary>
	private VpnStatus GetVpnStatusFromOpenvpnHandlerStatusUnsafe(
		IVpnConfiguration? configuration,
		OpenvpnHandlerStatus status)
	{
		var result = new VpnStatus
		{
			Id = _configuration?.Id,
			OpenvpnState = status.ManagementState == ManagementInterfaceState.Closed
				? OpenvpnState.NotConnected
				: status.OpenvpnState,
			HaveScriptToExecute = _scriptsToExecute.Count > 0,
			ConfigurationUpdated = status.OpenVpnHandlerState == OpenVpnHandlerState
				.WaitingForCredentialsToGetOpenVpnCredentials,
		};

		if (status.LastException != null && status.OpenVpnHandlerState != OpenVpnHandlerState.RunningOpenVpn)
		{
			result.TotpNeeded = status.LastException.Error == Error.BrivavikTotpAlreadyUsed
				|| status.LastException.Error == Error.BrivavikTotpNeeded;
			result.ConfigurationUpdated = status.OpenVpnHandlerState ==
				OpenVpnHandlerState.WaitingForCredentialsToGetOpenVpnCredentials;
			result.LastError = status.LastException.Error;
			result.LastErrorMessage = status.LastException?.Message;
		}
		else if (configuration?.Credentials?.OneTimePasswordEnabled == true)
		{
			result.TotpNeeded = status.KeysAreAboutToExpire
				|| status.OpenVpnHandlerState is OpenVpnHandlerState.WaitingForCredentialsToGetConfiguration or
					OpenVpnHandlerState.WaitingForCredentialsToGetOpenVpnCredentials;
		}

		// Set only when a TOTP prompt coincides with keys close to expiry that are still in the
		// future. For keys expiring at 14:30 UTC on a host at UTC+2, the client gets 16:30 in the
		// local culture's short time format.
		if (result.TotpNeeded && status.KeysAreAboutToExpire && status.KeysExpirationTime != null)
		{
			if (DateTime.UtcNow < status.KeysExpirationTime.Value)
			{
				result.ExpirationTime = TimeZoneInfo.ConvertTimeFromUtc(status.KeysExpirationTime.Value, TimeZoneInfo.Local).ToShortTimeString();
				_logger.LogDebugDump("Got expiration time",
					"ExpirationTime", result.ExpirationTime);
			}
		}

		return result;
	}

	/// <summary>
	/// Answers a client poll for sessionUser. A user other than the tunnel owner only learns
	/// whether scripts wait for them, with state NotConnected; this also covers every non-null user
	/// while no owner is recorded. For the owner, a new VpnStatus is built only when the handler
	/// snapshot differs from the last one; otherwise, or if fetching fails, the cached status is
	/// returned.
	/// </summary>
	public VpnStatus GetVpnStatus(string sessionUser)
	{
		IVpnConfiguration? configuration = null;

		lock (_syncRoot)
		{
			// No previous VPN connection
			// Vpn configuration is nullable
			if (!string.Equals(sessionUser, GetVpnOwner()))
			{
				return new VpnStatus
				{
					HaveScriptToExecute = HaveUserScriptToExecuteUnsafe(sessionUser),
					OpenvpnState = OpenvpnState.NotConnected
				};
			}

			configuration = _configuration;

			// Updated on every owner poll, even when the rest of the cached status is reused,
			// because script queues change without the handler snapshot changing.
			_lastReturnedVpnStatus.HaveScriptToExecute = HaveUserScriptToExecuteUnsafe(sessionUser);

			// VPN Connection established
			if (_openVpnHandler != null)
			{
				OpenvpnHandlerStatus openvpnHandlerStatus;
				try
				{
					openvpnHandlerStatus = _openVpnHandler.GetOpenvpnStatus();
				}
				catch (Exception ex)
				{
					_logger.Log(ELogSeverity.Error, ex, "Failed to retrieve OpenVPN status.");
					return _lastReturnedVpnStatus;
				}

				// After a reset _lastOpenvpnHandlerStatus is null, so the first poll that follows
				// always rebuilds.
				if (openvpnHandlerStatus.Equals(_lastOpenvpnHandlerStatus))
				{
					// Nothing changed
					return _lastReturnedVpnStatus;
				}

				_logger.LogDebugDump("Got OpenvpnHandler Status",
					"OpenvpnState",
					openvpnHandlerStatus.OpenvpnState,
					"OpenVpnHandlerState",
					openvpnHandlerStatus.OpenVpnHandlerState,
					"ManagementState",
					openvpnHandlerStatus.ManagementState,
					"KeysAreAboutToExpire",
					openvpnHandlerStatus.KeysAreAboutToExpire,
					"KeysExpirationTime",
					openvpnHandlerStatus.KeysExpirationTime,
					"LastError",
					openvpnHandlerStatus.LastException?.Error);

				_lastReturnedVpnStatus = GetVpnStatusFromOpenvpnHandlerStatusUnsafe(configuration, openvpnHandlerStatus);
				_lastOpenvpnHandlerStatus = openvpnHandlerStatus;

				_logger.LogDebugDump("Return VpnStatus",
					"Id",
					_lastReturnedVpnStatus.Id,
					"OpenvpnState",
					_lastReturnedVpnStatus.OpenvpnState,
					"TotpNeeded",
					_lastReturnedVpnStatus.TotpNeeded,
					"ConfigurationUpdated",
					_lastReturnedVpnStatus.ConfigurationUpdated);
			}

			return _lastReturnedVpnStatus;
		}
	}

	/// <summary>
	/// The caller must hold _syncRoot. A user whose queue was emptied counts as having no scripts.
	/// </summary>
	private bool HaveUserScriptToExecuteUnsafe(string sessionUser)
	{
		return _scriptsToExecute.TryGetValue(sessionUser, out var queue) && queue.Count > 0;
	}

	/// <summary>
	/// Serves any session user that has a queue, not only the current tunnel owner.
	/// </summary>
	public LanguageExt.Common.Result<VpnScriptContent> GetUserScriptToExecute(string sessionUser)
	{
		lock (_syncRoot)
		{
			// Each call returns one script, oldest first. Callers poll until
			// BrivavikNoScriptFound. Emptied queues stay in the dictionary.
			if (_scriptsToExecute.TryGetValue(sessionUser, out var queue) && queue.TryDequeue(out var content))
			{
				_logger.LogDebugDump("Dequeuing script", "Username", content.Username, "LocalIp",
					content.LocalIp, "Type", content.Type, "SessionUser", sessionUser);
				return content;
			}
		}

		return
			new LanguageExt.Common.Result<VpnScriptContent>(
				new NotFoundException(Error.BrivavikNoScriptFound, "There is no more script to execute"));
	}

	/// <summary>
	/// Maps an address book entry to the matching configuration type and sets its ConnectionType
	/// explicitly. A missing login becomes an empty user name, while the password is copied as
	/// given. SSO entries get no credentials, so ConnectVpnAsync chooses the session-cookie source
	/// for them and skips the enqueue step. Any other entry type throws InvalidInput instead of
	/// returning a Result.
	/// </summary>
	public IVpnConfiguration GetVpnConfigFromAddressBookEntry(IAddressBookEntry entry)
	{
		return entry switch
		{
			OpenVpnEntry e => new OpenvpnConfiguration
			{
				ConfigPath = e.OvpnFilePath,
				Credentials = new VpnCredentials
				{
					User = e.Login ?? string.Empty,
					Password = e.Password,
					OneTimePasswordEnabled = e.Otp,
				},
				Id = e.Id,
				ConnectionType = ConnectionType.Openvpn,
			},
			BrivavikEntry e => new BrivavikDirectConfiguration
			{
				Credentials = new VpnCredentials
				{
					User = e.Login ?? string.Empty,
					Password = e.Password,
					OneTimePasswordEnabled = e.Otp,
				},
				Address = e.Address,
				Port = e.Port,
				CertHash = e.CertHash,
				Id = e.Id,
				ConnectionType = ConnectionType.Brivavik,
			},
			BrivavikSsoEntry e => new BrivavikSsoConfiguration
			{
				ConnectionType = ConnectionType.BrivavikSsoConnection,
				Address = e.Address,
				Port = e.Port,
				CertHash = e.CertHash,
				Id = e.Id,
			},
			_ => throw new BadRequestException(Error.InvalidInput, "Unsupported addressbook entry type"),
		};
	}

	/// <summary>
	/// Stops the handler, marks the cached status ExitingUserChanged and clears its errors, then
	/// drops the configuration so the next connect rebuilds. The peer data stays, so GetVpnOwner
	/// and GetVpnStatus still report the previous user as owner.
	/// </summary>
	public async Task<LanguageExt.Common.Result<LanguageExt.Unit>> CloseVpn()
	{
		_logger.Log(ELogSeverity.Info, "Shutting down OpenVPN connection");
		await ShutdownOpenVpnAsync(OpenvpnState.ExitingUserChanged, true);
		lock (_syncRoot)
		{
			_configuration = null;
		}

		return new LanguageExt.Common.Result<LanguageExt.Unit>(LanguageExt.Unit.Default);
	}

	/// <summary>
	/// Polls the handler after StartMainLoop until the first connection attempt settles. It runs
	/// InitTimeout divided by InitStatusCheckDelay rounds, rounded up; for example, 30 s over 2 s
	/// gives 15 rounds, after which it shuts down and throws OpenVpnConnectionTimeout. Errors
	/// reported by the handler are thrown with the handler left in place, while the OpenVPN failure
	/// states shut it down first.
	/// </summary>
	private async Task MonitorFirstVpnConnectionAsync(CancellationToken token)
	{
		// openvpn just launched, so these are default values
		_logger.Log(ELogSeverity.Info, "Monitor first vpn connection.");
		OpenvpnHandlerStatus previousStatus = new OpenvpnHandlerStatus(
			OpenvpnState.NotConnected,
			ManagementInterfaceState.Idle,
			OpenVpnHandlerState.Idle,
			false,
			null,
			null);

		var maxIter = (int)Math.Ceiling(ServiceConfig.InitTimeout / ServiceConfig.InitStatusCheckDelay);
		for (var i = 0; i < maxIter; i++)
		{
			_logger.LogDebugDump("Monitor first vpn connection.",
				"Iteration",
				i,
				"MaxIteration",
				maxIter);
			// The delay ignores the token, and cancellation is checked after each wait. A cancel
			// therefore takes effect up to one delay late and ends in a shutdown and
			// OpenVpnOperationCanceled.
			await Task.Delay(ServiceConfig.InitStatusCheckDelay, CancellationToken.None);

			if (token.IsCancellationRequested)
			{
				_logger.Log(ELogSeverity.Info,
					"VPN tunnel stopped while waiting for connected status.");
				await ShutdownOpenVpnAsync(OpenvpnState.NotConnected, true);
				throw new RequestTimeoutException(Error.OpenVpnOperationCanceled,
					"VPN tunnel stopped while waiting for connected status.");
			}

			if (_openVpnHandler == null)
			{
				continue;
			}

			var openvpnStatus = _openVpnHandler.GetOpenvpnStatus();

			// A round with an unchanged snapshot is skipped, so each state or error is acted on
			// only the first time it appears.
			if (previousStatus.Equals(openvpnStatus))
			{
				continue;
			}

			_logger.LogDebugDump("Got status using openvpn handler",
				"OpenvpnState",
				openvpnStatus.OpenvpnState,
				"OpenVpnHandlerState",
				openvpnStatus.OpenVpnHandlerState,
				"ManagementState",
				openvpnStatus.ManagementState,
				"KeysAreAboutToExpire",
				openvpnStatus.KeysAreAboutToExpire,
				"KeysExpirationTime",
				openvpnStatus.KeysExpirationTime,
				"LastError",
				openvpnStatus.LastException?.Error);

			// Can really append if the certificate is too new for linux host,
			// or because openvpn is rejecting it (because the server certificate does not have the eku set for clients, or the client certificate is to long etc).
			if (openvpnStatus.OpenVpnHandlerState == OpenVpnHandlerState.Idle
				&& openvpnStatus.LastException?.Error is Error.BrivavikCertificateVerificationFailed or Error.BrivavikCertificateVerificationNeedValidation)
			{
				// An untrusted gateway certificate goes back to the user, who may accept it.
				_logger.LogDump(ELogSeverity.Warn, openvpnStatus.LastException, "An error occurred with certificate");
				throw openvpnStatus.LastException;
			}

			// https://community.openvpn.net/openvpn/browser/management-notes.txt#L645
			// Network Connect Error:332~~HOSTCHECK_ERROR:{"client":"cc39eb4a66735ec6"} or Network Connect Error:332~~HOSTCHECK_SUBSTITUTION_PARAMS:{"client":"7b25a0f3926e3ad8"}
			if (openvpnStatus.OpenVpnHandlerState is OpenVpnHandlerState.RunningOpenVpn or OpenVpnHandlerState.Idle
				&& openvpnStatus.LastException?.Error is
				Error.OpenVpnAuthenticationFailed or Error.BrivavikHostcheckVerificationFailed
				or Error.OpenVpnUserChanged or Error.BrivavikCertificateVerificationFailed)
			{
				_logger.LogDump(ELogSeverity.Warn, openvpnStatus.LastException, "Failed to connect");
				// A certificate failure while OpenVPN is running ends here; the same error with
				// the handler Idle was already caught by the check above.
				throw openvpnStatus.LastException;
			}

			// The gateway refused the login: the user has to give it again.
			if (openvpnStatus.LastException?.Error is Error.BrivavikAuthenticationFailed or Error.BrivavikMissingCredentials)
			{
				_logger.LogDump(ELogSeverity.Warn, openvpnStatus.LastException, "The gateway refused the login");
				throw openvpnStatus.LastException;
			}

			if (openvpnStatus.OpenVpnHandlerState is OpenVpnHandlerState.WaitingForCredentialsToGetConfiguration or OpenVpnHandlerState.WaitingForCredentialsToGetOpenVpnCredentials
				&& openvpnStatus.LastException?.Error is Error.BrivavikTotpAlreadyUsed or Error.BrivavikTotpNeeded)
			{
				_logger.LogDebugDump("Config has been updated. need new totp code",
					"OpenVpnHandlerState", openvpnStatus.OpenVpnHandlerState,
					"Error", openvpnStatus.LastException.Error);
				// While the handler waits for OpenVPN credentials, the code is reported as
				// BrivavikTotpNeeded even if the handler said BrivavikTotpAlreadyUsed. While it
				// waits for the configuration, the handler's own code is kept.
				throw new BadRequestException(
					openvpnStatus.OpenVpnHandlerState == OpenVpnHandlerState.WaitingForCredentialsToGetOpenVpnCredentials
						? Error.BrivavikTotpNeeded
						: openvpnStatus.LastException.Error,
					openvpnStatus.LastException?.Message ?? "Config has been updated. Need new totp code");
			}

			// Either code outside RunningOpenVpn is turned into BrivavikAuthorizationCodeNeeded.
			if (openvpnStatus.OpenVpnHandlerState != OpenVpnHandlerState.RunningOpenVpn
				&& openvpnStatus.LastException?.Error is Error.SessionIdNotFound or Error.BrivavikAuthorizationCodeNeeded)
			{
				_logger.LogDebugDump("No session cookie found",
					"OpenVpnHandlerState", openvpnStatus.OpenVpnHandlerState);
				// The client answers this one by signing in through the browser.
				throw new BadRequestException(Error.BrivavikAuthorizationCodeNeeded, "No session cookie found");
			}

			// If OpenVpnHandlerState is Stopped and LastException is not null, dump the exception and throw it
			if (openvpnStatus.OpenVpnHandlerState == OpenVpnHandlerState.Stopped
				&& openvpnStatus.LastException?.Error is not null)
			{
				_logger.LogDump(ELogSeverity.Error, openvpnStatus.LastException, "Failed to connect");
				throw openvpnStatus.LastException;
			}


			_logger.LogDebugDump("OpenVPN status update.", "Status", openvpnStatus.OpenvpnState);
			// Only Connected with both the handler and the management interface running ends the
			// wait. Connected in any other combination, Reconnecting and unlisted states keep
			// polling.
			switch (openvpnStatus.OpenvpnState)
			{
				case OpenvpnState.Connected:
					if (openvpnStatus.OpenVpnHandlerState == OpenVpnHandlerState.RunningOpenVpn
						&& openvpnStatus.ManagementState == ManagementInterfaceState.Running)
					{
						_logger.Log(ELogSeverity.Info, "VPN tunnel started successfully.");
						return;
					}

					break;
				case OpenvpnState.TcpConnectError:
					_logger.Log(ELogSeverity.Warn, "TCP connection failed, closing and retrying in a few seconds.");
					await ShutdownOpenVpnAsync();
					throw new BadRequestException(Error.OpenVpnStartFailed,
						"TCP connection failed, closing and retrying in a few seconds");
				case OpenvpnState.FatalError:
					_logger.Log(ELogSeverity.Error, "Fatal error occurred while starting openvpn");
					await ShutdownOpenVpnAsync();
					throw new BadRequestException(Error.OpenVpnInternalError,
						"Fatal error occurred while starting openvpn");
				case OpenvpnState.SocketsReadError:
					_logger.Log(ELogSeverity.Error, "Socket error occurred while starting openvpn");
					await ShutdownOpenVpnAsync();
					throw new BadRequestException(Error.OpenVpnInternalError,
						"Socket error occurred while starting openvpn");
				case OpenvpnState.NoTapAdapter:
					_logger.Log(ELogSeverity.Error, "No available network tap adapter");
					await ShutdownOpenVpnAsync();
					throw new BadRequestException(Error.OpenVpnNoMoreAvailableNetworkTapAdapter,
						"No available network tap adapter");
				case OpenvpnState.Reconnecting:
				case OpenvpnState.Exiting:
					// Exiting state can not be reached because if OpenVPN exits the connection to the management interface is lost.
					break;
			}

			// Stored after the checks, so a Connected state seen before the handler is fully
			// running is skipped if it repeats unchanged.
			previousStatus = openvpnStatus;
		}

		_logger.Log(ELogSeverity.Error, "VPN tunnel failed to start.");
		await ShutdownOpenVpnAsync();
		throw new RequestTimeoutException(Error.OpenVpnConnectionTimeout, "VPN tunnel failed to start");
	}

	/// <summary>
	/// Takes the handler out of the field before awaiting its disposal, so other callers already
	/// see null while it closes. Disposal errors are logged and swallowed, and _syncRoot is not
	/// taken.
	/// </summary>
	private async Task ShutdownOpenVpnUnsafeAsync()
	{
		if (_openVpnHandler == null)
		{
			_logger.Log(ELogSeverity.Info, "Management interface not connected, nothing to close.");
			return;
		}

		try
		{
			var temp = _openVpnHandler;
			_openVpnHandler = null;
			await temp.DisposeAsync();
			_logger.Log(ELogSeverity.Debug, "OpenVPN connection closed successfully.");
		}
		catch (Exception ex)
		{
			_logger.Log(ELogSeverity.Error, ex,
				"Failed to close VPN connection. Either no VPN connection was established, or you did not start the VPN connection via this service.");
		}
	}

	/// <summary>
	/// newOpenvpnState, when given, overwrites the cached state. resettingReturnedStatus clears the
	/// error, TOTP, expiry and update fields and forgets the last snapshot; Id and
	/// HaveScriptToExecute are left as they are. Called with no arguments, as the monitor's failure
	/// paths do, it only stops the handler.
	/// </summary>
	private async Task ShutdownOpenVpnAsync(OpenvpnState? newOpenvpnState = null, bool resettingReturnedStatus = false)
	{
		await ShutdownOpenVpnUnsafeAsync();

		lock (_syncRoot)
		{
			if (newOpenvpnState != null)
			{
				_lastReturnedVpnStatus.OpenvpnState = newOpenvpnState;
			}

			if (resettingReturnedStatus)
			{
				_logger.LogDebugDump("Resetting Last OpenvpnHandler Status");
				_lastReturnedVpnStatus.LastError = null;
				_lastReturnedVpnStatus.LastErrorMessage = null;
				_lastReturnedVpnStatus.TotpNeeded = false;
				_lastReturnedVpnStatus.ExpirationTime = null;
				_lastReturnedVpnStatus.ConfigurationUpdated = false;
				_lastOpenvpnHandlerStatus = null;
			}
		}
	}

	/// <summary>
	/// Null until a connect has recorded a peer. CloseVpn keeps the peer, so the id still reads
	/// after a close.
	/// </summary>
	public int? GetProcessIdThatInitiatedTheCurrentConnection()
	{
		return _currentPeerData?.ProcessId;
	}

	/// <summary>
	/// Handler callback for the tunnel going down. It queues the down script for sessionUser with
	/// the tunnel's user name and local IP, and queues nothing when BrivavikDownScriptBase64
	/// returns null.
	/// </summary>
	private void OnOpenvpnTunnelDown(string sessionUser, string username, string localIp)
	{
		var key = OpenvpnSettings.BrivavikDownScriptBase64();
		if (key == null)
		{
			return;
		}

		_logger.LogDebugDump("Enqueuing script (DOWN)", "Username", username, "LocalIp", localIp);
		var content = new VpnScriptContent
		{
			Username = username,
			LocalIp = localIp,
			ScriptBase64 = key,
			Type = VpnScriptContent.ScriptType.Down,
		};
		EnqueueScript(sessionUser, content);
	}

	/// <summary>
	/// Same as the down callback, but with the up script and ScriptType.Up.
	/// </summary>
	private void OnOpenvpnTunnelUp(string sessionUser, string username, string localIp)
	{
		var key = OpenvpnSettings.BrivavikUpScriptBase64();
		if (key == null)
		{
			return;
		}

		_logger.LogDebugDump("Enqueuing script (UP)", "Username", username, "LocalIp", localIp);
		var content = new VpnScriptContent
		{
			Username = username,
			LocalIp = localIp,
			ScriptBase64 = key,
			Type = VpnScriptContent.ScriptType.Up,
		};
		EnqueueScript(sessionUser, content);
	}

	/// <summary>
	/// sessionUser is not used; the event carries no data about who owned the connection.
	/// </summary>
	private void OnConnectionDown(string sessionUser)
	{
		VpnTunnelClosed?.Invoke(this, EventArgs.Empty);
	}

	private void OnConnectionUp(string sessionUser)
	{
		VpnTunnelUp?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Creates the user's queue on first use. Queues are never removed, so new scripts line up
	/// behind any that have not been fetched yet.
	/// </summary>
	private void EnqueueScript(string sessionUser, VpnScriptContent scriptData)
	{
		lock (_syncRoot)
		{
			if (!_scriptsToExecute.TryGetValue(sessionUser, out var queue))
			{
				_scriptsToExecute.Add(sessionUser, queue = []);
			}

			queue.Enqueue(scriptData);
		}
	}

	/// <summary>
	/// Null until the first connect that rebuilds the tunnel; CloseVpn does not clear it.
	/// </summary>
	public string? GetVpnOwner()
	{
		return _currentPeerData?.UserName;
	}

	#region IDisposable

	private bool _disposedValue;

	/// <summary>
	/// Stops the handler synchronously by blocking on DisposeAsync, and a second call only logs.
	/// Script queues and the cached status are left as they are.
	/// </summary>
	private void Dispose(bool disposing)
	{
		_logger.Log(ELogSeverity.Info, "Closing service, stopping VPN connection if any.");

		if (!_disposedValue)
		{
			if (disposing)
			{
				_openVpnHandler?.DisposeAsync().GetAwaiter().GetResult();
				_openVpnHandler = null;
			}

			_disposedValue = true;
		}
	}

	/// <summary>
	/// Always disposes managed state; no finalizer is declared here, so suppressing finalization
	/// only follows the usual dispose pattern.
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	#endregion
}
