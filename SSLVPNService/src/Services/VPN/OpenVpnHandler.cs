/*
 * Runs one user's OpenVPN connection on a background loop. The loop checks the server,
 * synchronizes the client configuration, turns the user's credentials into an OpenVPN login,
 * starts OpenVPN through a ManagementInterface and answers its credential prompt. It then waits
 * until OpenVPN prompts again, the keys near expiry or a reconnection is asked for, and starts a
 * fresh instance with a new login. Management callbacks, the key-expiration timer and reconnection
 * requests only change fields under _syncRoot and signal _openvpnDataNewEvent, and the waiting
 * loops recheck those fields after each signal. StartMainLoop starts the loop or signals a
 * reconnection; DisposeAsync cancels the loop and waits for it.
 */
using SharedFilesLocation;
using SSLVPNCommon.Exceptions;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models.Vpn;
using SSLVPNService.Configuration;
using SSLVPNService.Extensions.Exceptions;
using SSLVPNService.Helpers;
using SSLVPNService.Models.Vpn.Configuration;
using SSLVPNService.Services.Settings.Interfaces;
using SSLVPNService.Services.VPN.Interfaces;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;
using static SSLVPNService.Services.VPN.OpenVpnHandler;

namespace SSLVPNService.Services.VPN;

/// <summary>
/// Immutable snapshot of the handler's state, built under the handler's lock by GetOpenvpnStatus so
/// its fields agree with each other.
/// </summary>
sealed class OpenvpnHandlerStatus :IEquatable<OpenvpnHandlerStatus>
{
	public OpenvpnHandlerStatus(OpenvpnState openvpnState, ManagementInterfaceState managementState, OpenVpnHandlerState openVpnHandlerState, bool keysAreAboutToExpire, DateTime? keysExpirationTime, MeshTechnicalException lastException)
	{
		OpenvpnState = openvpnState;
		ManagementState = managementState;
		OpenVpnHandlerState = openVpnHandlerState;
		KeysAreAboutToExpire = keysAreAboutToExpire;
		KeysExpirationTime = keysExpirationTime;
		LastException = lastException;
	}

	internal OpenvpnState OpenvpnState { get; }
	internal ManagementInterfaceState ManagementState { get; }
	internal OpenVpnHandlerState OpenVpnHandlerState { get; }
	internal bool KeysAreAboutToExpire { get; }
	internal DateTime? KeysExpirationTime { get; }
	internal MeshTechnicalException? LastException { get; }

	public bool Equals(OpenvpnHandlerStatus? status)
	{
		// Exceptions are compared by Error and Message, not by reference, so two snapshots holding
		// different exception objects with the same error and text count as equal. Two snapshots
		// with no exception also match, since both sides are null.
		return status != null
		       && OpenvpnState == status.OpenvpnState
		       && ManagementState == status.ManagementState
		       && OpenVpnHandlerState == status.OpenVpnHandlerState
		       && KeysAreAboutToExpire == status.KeysAreAboutToExpire
		       && KeysExpirationTime.Equals(status.KeysExpirationTime)
		       && LastException?.Error == status.LastException?.Error
		       && LastException?.Message == status.LastException?.Message;
	}
}

sealed class OpenVpnHandler : IAsyncDisposable
{
	private readonly INamedLoggerProvider _logProvider;
	private readonly ILog _logger;
	internal static readonly TimeSpan CredentialWaitTimeout = TimeSpan.FromSeconds(10);
	private readonly ISettingsService _settingsService;
	private readonly IFilesPermissions _filesPermissions;
	private readonly string _sessionUser;

	/// <summary>
	/// These three states, the key flags, _askForReconnection and _lastException are read and
	/// written under _syncRoot, because management callbacks, the key timer and StartMainLoop
	/// change them outside the main loop.
	/// </summary>
	private ManagementInterfaceState _managementState = ManagementInterfaceState.Idle;
	private OpenVpnHandlerState _openVpnHandlerState = OpenVpnHandlerState.Idle;
	private OpenvpnState _openvpnState = OpenvpnState.Stopped;
	/// <summary>
	/// Single wake-up signal shared by every source of state changes. It carries no data, so
	/// waiters always recheck the shared fields after it fires.
	/// </summary>
	private readonly AwaitableAutoreset _openvpnDataNewEvent = new();

	private bool _keysAreAboutToExpire;
	private DateTime? _keysExpirationTime;
	private MeshTechnicalException? _lastException;
	/// <summary>
	/// Set by AskForReconnection and by the configuration callback on a repeated sync. It is
	/// consumed by WaitUntilOpenVpnIsWaitingForCredential and cleared by SetServiceState unless
	/// that call passes false.
	/// </summary>
	private bool _askForReconnection;
	private readonly IVpnServiceGetCredentials _credentialsProvider;
	private readonly IVpnServiceGetOpenVpnPassword _serviceGetOpenVpnPassword;
	private readonly IVpnServiceGetConfig _serviceGetConfig;
	private readonly OpenVpnTunnelHandlerEvents _tunnelUpDownEvents;
	private readonly ConnectionHandlerEvents _connectionUpDownEvents;
	private Task? _processTask;
	/// <summary>
	/// Cancelled only by StopMainLoopAsync; its token is passed to every signal and wait, and once
	/// it is cancelled StartMainLoop does nothing.
	/// </summary>
	private readonly CancellationTokenSource _processTokenSource;
	private readonly object _syncRoot = new ();

	/// <summary>
	/// Replaced with a fresh clone by StartMainLoop; the loop reads the field at each sync, so a
	/// new configuration is used from the next synchronization on.
	/// </summary>
	private IVpnConfiguration _configuration;
	/// <summary>
	/// Nulled by DisposeAsync, which turns the timer reset in ResetKeyExpirationTimer into a no-op.
	/// </summary>
	private OpenVpnKeyExpiration? _keyExpiration;

	private delegate void ConfigurationUpdated();

	internal OpenVpnHandler(INamedLoggerProvider loggerProvider
		, string sessionUser
		, IVpnServiceGetCredentials credentialsProvider
		, IVpnServiceGetOpenVpnPassword serviceGetOpenVpnPassword
		, IVpnServiceGetConfig serviceGetConfig
		, OpenVpnKeyExpiration keyExpiration
		, IVpnConfiguration configuration
		, ISettingsService settingsService
		, IFilesPermissions filesPermissions
		, OpenVpnTunnelHandlerEvents tunnelUpDownEvents
		, ConnectionHandlerEvents connectionUpDownEvents)
	{
		_logProvider = loggerProvider;
		_logger = loggerProvider.GetLogger("OpenVpnHandler");
		_sessionUser = sessionUser;
		_credentialsProvider = credentialsProvider;
		_serviceGetOpenVpnPassword = serviceGetOpenVpnPassword;
		_serviceGetConfig = serviceGetConfig;
		_keyExpiration = keyExpiration;
		// Cloned so later changes to the caller's object don't reach this handler.
		_configuration = configuration.Clone();
		_settingsService = settingsService;
		_filesPermissions = filesPermissions;
		_tunnelUpDownEvents = tunnelUpDownEvents;
		_connectionUpDownEvents = connectionUpDownEvents;
		// Tunnel-up notifications drive the one-time ConnectionUp in OnOpenvpnTunnelUp.
		_tunnelUpDownEvents.OpenvpnTunnelUpHandler += OnOpenvpnTunnelUp;
		_processTokenSource = new CancellationTokenSource();
		_logger.LogDebugDump("Created.");
	}

	/// <summary>
	/// Called by the key-expiration timer. It records the expiry time and wakes the main loop,
	/// whose second wait in RunSingleOpenVpnOneShotInstance then ends on _keysAreAboutToExpire and
	/// leads to a new login and a restarted instance.
	/// </summary>
	private async void KeyExpirationTimer_Callback(DateTime keysExpirationTime)
	{
		_logger.LogDebugDump("Keys are about to expires");

		lock (_syncRoot)
		{
			_keysAreAboutToExpire = true;
			_keysExpirationTime = keysExpirationTime;
		}
		try
		{
			await _openvpnDataNewEvent.SetAsync(_processTokenSource.Token);
		}
		catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
		{
			// The handler is being disposed: there is no tunnel left to renew.
		}
	}

	/// <summary>
	/// Clears the expiry flags before re-arming the timer, so a stale flag can't end the next wait
	/// at once. Runs after credentials are sent and on each reconnection request.
	/// </summary>
	private void ResetKeyExpirationTimer()
	{
		_logger.LogDebugDump("Reset key expiration timer if any");

		lock (_syncRoot)
		{
			_keysAreAboutToExpire = false;
			_keysExpirationTime = null;
		}

		_keyExpiration?.ResetTimer(KeyExpirationTimer_Callback);
	}


	/// <summary>
	/// Returns at once when Peek succeeds. Otherwise it records the error, shows the given waiting
	/// state without dropping a pending reconnection, waits for the provider and peeks once more,
	/// rethrowing if that second peek also fails.
	/// </summary>
	private async Task<OpenVpnCredentials> PeekCredentials(OpenVpnHandlerState stateIfWaitingCredentials, CancellationToken cancelToken)
	{
		try
		{
			return _credentialsProvider.Peek();
		}
		catch (BadRequestException exception)
		{
			SetLastError(exception);
		}

		SetServiceState(stateIfWaitingCredentials, false);
		await _credentialsProvider.Wait(cancelToken);
		ClearLastError();

		try
		{
			return _credentialsProvider.Peek();
		}
		catch (BadRequestException exception)
		{
			SetLastError(exception);
			throw;
		}
	}

	/// <summary>
	/// Repeats the synchronization every 100 ms until a call returns false, and each true result
	/// sets configurationUpdated. Example: results true, true, false make three calls, the second
	/// and third with ConfigurationAlreadyUpdated set, and the method returns true. Failures other
	/// than InternalException are retried too.
	/// </summary>
	private async Task<bool> SynchronizeConfigurationFiles(CancellationToken cancelToken)
	{
		bool configurationUpdated = false;
		await RetryUntil(async token =>
				await SynchronizeConfigurationFilesInternal(configurationUpdated, token)
			, result => !result
			, _ => configurationUpdated = true
			, TimeSpan.FromMilliseconds(100)
			, cancelToken);
		return configurationUpdated;
	}

	private async Task<bool> SynchronizeConfigurationFilesInternal(bool ConfigurationAlreadyUpdated, CancellationToken cancelToken)
	{
		bool retVal;
		try
		{
		// The callback runs inside the service call. On a repeated change within one
		// synchronization it sets _askForReconnection, which
		// WaitUntilOpenVpnIsWaitingForCredential treats as a reason to stop waiting unless
		// SetServiceState clears it first.
		retVal = await _serviceGetConfig.GetSynchronizedClientConfiguration(_configuration, () =>
		{
			ClearLastError();
			if (ConfigurationAlreadyUpdated)
			{
				_logger.LogDebugDump("Configuration has changed, not restarting OpenVPN because haven't got any wrong user credentials back yet");
				_askForReconnection = true;
			}
			else
			{
				_logger.LogDebugDump("Configuration has changed");
			}
		}, cancelToken);
		}
		catch (MeshTechnicalException exception) when (exception is not InternalException)
		{
			// Retried, but shown meanwhile (e.g. the gateway refusing the login).
			SetLastError(exception);
			throw;
		}

		// Success clears any error left by a failed earlier attempt.
		ClearLastError();
		return retVal;
	}

	private async Task<OpenVpnCredentials> GetOpenVpnPassword(CancellationToken cancelToken)
  {
    while (true)
    {
      try
      {
        var credentials = await PeekCredentials(OpenVpnHandlerState.WaitingOpenvpnCredentials, cancelToken);
        // The OpenVPN login comes from the configuration's own source (for a gateway, its host
        // check), given the user's latest credentials.
        var configuration = _configuration.Clone();
        configuration.Credentials = new VpnCredentials { User = credentials.Username, Password = credentials.Password };
        return await _serviceGetOpenVpnPassword.GetCredentials(configuration, cancelToken);
      }
			catch (BadRequestException exception)
			{
        // A 401 with OpenVpnNoCredentialsAvailable means no user is logged on, so the provider is cleared
        // before waiting again. Any other failure is only logged. Either way the loop pauses for
        // CredentialWaitTimeout (10 s) and never returns without credentials.
        if (exception is { StatusCode: System.Net.HttpStatusCode.Unauthorized, Error: Error.OpenVpnNoCredentialsAvailable })
        {
          _logger.LogDebugDump("User is not logged on, Get VPN password isn't possible");

          await _credentialsProvider.Clear(exception);
        }
        else
        {
          _logger.LogErrorDump("Exception: GetOpenVpnPassword failed: {Exception}", exception);
          // A login the gateway refused (e.g. a wrong OTP code) is asked again from the user.
          if (exception.Error is Error.BrivavikAuthenticationFailed or Error.BrivavikMissingCredentials)
            await ClearCredentialProviderAndSetLastError(exception);
        }
      }
			catch (Exception exception)
      {
        // This catch-all also receives a cancellation thrown while waiting for credentials. The
        // Task.Delay below then throws with the same cancelled token, so cancellation still ends
        // the loop.
        _logger.LogErrorDump("Exception: GetOpenVpnPassword failed: {Exception}", exception);
      }

      await Task.Delay(CredentialWaitTimeout, cancelToken);
    }
  }

  /// <summary>
  /// Runs synchronization and login as one unit, retrying the pair every 5 s after a failure other
  /// than InternalException. The success check always passes, so only exceptions cause a retry.
  /// </summary>
  private async Task<OpenVpnHandler.SyncConfResult> SynchronizeConfigurationFilesAndGetOpenVpnPassword(CancellationToken cancelToken)
	{
		// Remembers an update seen by an earlier attempt that then failed, so the final result
		// still reports it. Example: attempt one syncs a change and then fails, attempt two finds
		// nothing new, and ConfigurationUpdated is forced to true below.
		bool globalConfigurationUpdated = false;

		SyncConfResult result = await RetryUntil<SyncConfResult?>(async token =>
			{
				bool configurationUpdated = await SynchronizeConfigurationFiles(token);
				if (configurationUpdated)
				{
					globalConfigurationUpdated = true;
				}
				OpenVpnCredentials openVpnCredentials = await GetOpenVpnPassword(token);
				ClearLastError();
				return new SyncConfResult
				{
					ConfigurationUpdated = configurationUpdated,
					OpenVpnCredentials = openVpnCredentials
				};
			}, _ => true
			, _ => { }
			, TimeSpan.FromSeconds(5)
			, cancelToken);

		if (result.ConfigurationUpdated)
		{
			_logger.LogDebugDump("Got new configuration and new credentials (loop)");
		}
		else if (globalConfigurationUpdated)
		{
			_logger.LogDebugDump("Got new credentials after getting new configuration (loop)");
			result.ConfigurationUpdated = true;
		}
		else
		{
			_logger.LogDebugDump("Configuration has no change and got new credentials (loop)");
		}

		return result;
	}

	/// <summary>
	/// Loops until a stop condition holds. It checks fatal OpenVPN states first and throws for
	/// them, then a reconnection request (consumed here), then expiring keys (only when
	/// waitForExpiration is true), then a credential prompt, then a closing or closed management
	/// interface.
	/// </summary>
	private async Task WaitUntilOpenVpnIsWaitingForCredential(bool waitForExpiration, CancellationToken cancelToken)
	{
		while (true)
		{
			cancelToken.ThrowIfCancellationRequested();

			lock (_syncRoot)
			{
				switch (_openvpnState)
				{
					case OpenvpnState.NoTapAvailable:
						throw new BadRequestException(Error.OpenVpnNoMoreAvailableNetworkTapAdapter, "No more tap adapters are available");

					case OpenvpnState.ExitingFatalError:
					case OpenvpnState.ExitingSocketError:
						throw new BadRequestException(Error.OpenVpnConnectionFailed, "OpenVpn failed with FatalError or SocketError");

					case OpenvpnState.Exited:
						throw new BadRequestException(Error.OpenVpnConnectionFailed, "OpenVpn has stopped");
				}

				if (_askForReconnection)
				{
					_logger.LogDebugDump("Reconnection has been requested");
					_askForReconnection = false;
					break;
				}

				if (waitForExpiration && _keysAreAboutToExpire)
				{
					_logger.LogDebugDump("Was waiting for openvpn auth state but keys are about to expire");
					break;
				}

				if (_managementState == ManagementInterfaceState.WaitingCredential)
				{
					_logger.LogDebugDump("Openvpn switch to auth state");
					break;
				}

				if (_managementState is ManagementInterfaceState.Closing or ManagementInterfaceState.Closed)
				{
					_logger.LogDebugDump("Openvpn is closing or closed");
					break;
				}
			}

			// None of the conditions held, so this sleeps until a callback, the key timer or a
			// reconnection request signals, then rechecks under the lock.
			await _openvpnDataNewEvent.WaitAsync(cancelToken);
		}
	}

	/// <summary>
	/// Covers one OpenVPN process lifetime: start, answer the first prompt with the given login,
	/// then wait for the next prompt, expiry, reconnection or close. It then fetches a new login
	/// and returns it so the caller starts the next instance with it. Fatal states surface as
	/// exceptions from the waits, and the ManagementInterface is disposed in every case.
	/// </summary>
	private async Task<SyncConfResult> RunSingleOpenVpnOneShotInstance(SyncConfResult startConfResult, CancellationToken cancelToken)
	{
		if (startConfResult.OpenVpnCredentials == null)
		{
			_logger.Log(ELogSeverity.Error, "No credentials given");
			throw new BadRequestException(Error.OpenVpnAuthenticationFailed, "No credentials given");
		}

		// Reset management and openvpn state.
		await ResetManagementAndOpenVpnState();

		string ovpnConfigFilePath = OpenvpnSettings.GetConfigFilePath();

		// A new interface is built per instance, and its two state callbacks are how this instance
		// feeds _managementState and _openvpnState.
		ManagementInterface interfaceManagement = new(_logProvider, _sessionUser, _filesPermissions, ovpnConfigFilePath
			, OnManagementChangeState
			, OnManagementChangeOpenVpnState
			, _tunnelUpDownEvents
			, _settingsService.GetLoggingLevel());

		try
		{
			// start OpenVPN and send credentials.
			_logger.LogDebugDump("Start openvpn");
			SetServiceState(OpenVpnHandlerState.RunningOpenVpn);
			await interfaceManagement.StartOpenVpnAsync();


			// Wait until OpenVPN is waiting for credential.
			_logger.LogDebugDump("Wait until Openvpn is waiting for credentials");
			// waitForExpiration is false here because ResetKeyExpirationTimer hasn't run yet for
			// this instance. An expiry flag left by the previous instance must not skip the first
			// prompt.
			await WaitUntilOpenVpnIsWaitingForCredential(false, cancelToken);
			await interfaceManagement.SendCredentialsToOpenVpnAsync(startConfResult.OpenVpnCredentials);

			// Delegate starting expiration timer once OpenVPN is connected.
			ResetKeyExpirationTimer();

			// Wait until need to restart openvpn.
			await WaitUntilOpenVpnIsWaitingForCredential(true, cancelToken);

			// Synchronize configuration files with the server. It also check whether server is reacheable.
			_logger.LogDebugDump("OpenVPN is waiting for new credentials (loop)");

			// Blocks until both a synchronized configuration and a new login exist, retrying
			// failures every 5 s.
			SyncConfResult result = await SynchronizeConfigurationFilesAndGetOpenVpnPassword(cancelToken);

			// Besides setting the state, this clears _askForReconnection, so a request raised
			// during the sync does not end the next instance's first wait.
			SetServiceState(OpenVpnHandlerState.RunningOpenVpn);
			// Reset openvpn state
			ResetOpenVpnState();

			_logger.LogDebugDump("Need to restart OpenVPN. Keep last credentials");
			// Tell the Openvpn runner thread to restart openvpn thanks to the next loop run.
			return result;
		}
		finally
		{
			if (interfaceManagement != null)
			{
				await interfaceManagement.DisposeAsync();
			}
		}
	}

	/// <summary>
	/// Repeats the initial server check until it succeeds. BrivavikCertificateVerificationNeedValidation waits for a
	/// signal on the data event, such as a reconnection request, before trying again.
	/// BrivavikConnectionFailed is rethrown and ends the main loop. Any other exception also
	/// propagates.
	/// </summary>
	private async Task OpenVpnInitialCheck(CancellationToken cancelToken)
  {
    while (true)
    {
      cancelToken.ThrowIfCancellationRequested();
      try
      {
				await _serviceGetConfig.InitialCheck(_configuration, cancelToken);
        return;
      }

      catch (MeshTechnicalException exception) when (exception.Error == Error.BrivavikCertificateVerificationNeedValidation)
      {
        _logger.LogDebugDump("Certificate must be validated to contact brivavik", ("Error", exception.Error));
        SetLastError(exception);
				// BRIVAVIK indicates certificate need to be checked. We should not retry automatically, but wait for user action
      }
			catch (MeshTechnicalException exception) when (exception.Error == Error.BrivavikConnectionFailed)
			{
				_logger.LogDebugDump("Failed to contact brivavik", ("Error", exception.Error));
				// Cannot contact BRIVAVIK, there is likely a configuration issue that need to be corrected. We should not retry automatically
				SetLastError(exception);
				throw;
			}

      await _openvpnDataNewEvent.WaitAsync(cancelToken);
    }
  }

  /// <summary>
  /// Runs the startup sequence once, then hands its result to an endless chain of instances. The
  /// success check is always false, so each returned login goes to the next instance after 100 ms.
  /// The method ends only by cancellation or by an exception that RetryUntil doesn't swallow.
  /// </summary>
  private async Task OpenVpnRetrieveInitialConfigurationAndRunMainLoop(CancellationToken cancelToken)
	{
		_logger.LogDebugDump("Checking configuration files are up-to-date");

		// false keeps a reconnection request made before the loop started.
		SetServiceState(OpenVpnHandlerState.Idle, false);

		await OpenVpnInitialCheck(cancelToken);

    SyncConfResult syncConfResult = await SynchronizeConfigurationFilesAndGetOpenVpnPassword(cancelToken);

		_logger.LogDebugDump("Run new openvpn instance");
		await RetryUntil(token =>
				RunSingleOpenVpnOneShotInstance(syncConfResult, cancelToken)
			, _ => false
			, result => syncConfResult = result
			, TimeSpan.FromMilliseconds(100)
			, cancelToken);
	}

	/// <summary>
	/// Body of the background task started by StartMainLoop. Every way out, error or cancellation,
	/// ends in the Stopped state, and a MeshTechnicalException is kept as the last error for the
	/// status.
	/// </summary>
	private async Task OpenVpnMainLoop()
	{
		_logger.LogDebugDump("OpenVPN main thread loop started.");

		CancellationToken cancelToken = _processTokenSource.Token;
		try
		{
			// Cancellation counts as a normal stop only when it carries this handler's token; any
			// other cancellation is logged as an error by the last catch.
			await OpenVpnRetrieveInitialConfigurationAndRunMainLoop(cancelToken);
		}
		catch (OperationCanceledException operationCanceledException) when (operationCanceledException.CancellationToken == cancelToken)
		{
			_logger.Log(ELogSeverity.Warn, "OpenVpn Execution has been interrupted");
		}
		catch (MeshTechnicalException vpnException)
		{
			_logger.Log(ELogSeverity.Error, vpnException, "Exception while processing main loop");
			SetLastError(vpnException);
		}
		catch (Exception exception)
		{
			_logger.Log(ELogSeverity.Error, exception, "Exception while processing main loop");
		}
		SetServiceState(OpenVpnHandlerState.Stopped, false);

		_logger.LogDebugDump("OpenVPN main thread loop exited.");
	}

	/// <summary>
	/// Called by the ManagementInterface. An authentication failure drops the stored credentials
	/// and records the error the provider returns. The signal lets
	/// WaitUntilOpenVpnIsWaitingForCredential see exit states and throw.
	/// </summary>
	private async Task OnManagementChangeOpenVpnState(OpenvpnState newOpenVpnStatus)
	{
		_logger.LogDebugDump("Updating openvpn state", ("newState", newOpenVpnStatus));

		lock (_syncRoot)
		{
			_openvpnState = newOpenVpnStatus;
		}
		if (newOpenVpnStatus == OpenvpnState.ExitingAuthenticationFailure)
		{
			await ClearCredentialProviderAndSetLastError(new BadRequestException(Error.OpenVpnAuthenticationFailed, "OpenVpn failed to authenticate the user"));
		}
		await _openvpnDataNewEvent.SetAsync(_processTokenSource.Token);
	}

	/// <summary>
	/// Same pattern for the management state; cancellation of the signal is swallowed, so a
	/// callback during shutdown doesn't throw.
	/// </summary>
	private async Task OnManagementChangeState(ManagementInterfaceState newManagementState)
	{
		_logger.LogDebugDump("Updating management state", ("newState", newManagementState));

		lock (_syncRoot)
		{
			_managementState = newManagementState;
		}
		try
		{
			await _openvpnDataNewEvent.SetAsync(_processTokenSource.Token);
		}
		catch (OperationCanceledException)
		{
		}
	}

	private void ResetOpenVpnState()
	{
		_logger.LogDebugDump("Reseting openvpn state");

		lock (_syncRoot)
		{
			_openvpnState = OpenvpnState.Stopped;
		}
	}

	/// <summary>
	/// Runs before each new instance so states left by the previous process, such as Closed or an
	/// exit state, don't end the new instance's waits at once. The signal wakes any waiter so it
	/// sees the reset.
	/// </summary>
	private async Task ResetManagementAndOpenVpnState()
	{
		_logger.LogDebugDump("Reseting management and openvpn state");

		lock (_syncRoot)
		{
			_managementState = ManagementInterfaceState.Idle;
			_openvpnState = OpenvpnState.Stopped;
		}
		await _openvpnDataNewEvent.SetAsync(_processTokenSource.Token);
	}

	/// <summary>
	/// A pending reconnection request is cleared by default. Pass false where the request must
	/// survive, as while waiting for credentials or going idle at startup.
	/// </summary>
	private void SetServiceState(OpenVpnHandlerState newOpenVpnHandlerState, bool resetAskForReconnection = true)
	{
		OpenVpnHandlerState oldState;
		lock (_syncRoot)
		{
			oldState = _openVpnHandlerState;
			if (_openVpnHandlerState != newOpenVpnHandlerState)
			{
				_openVpnHandlerState = newOpenVpnHandlerState;
			}
			if (resetAskForReconnection && _askForReconnection)
			{
				_logger.LogDebugDump("Resetting reconnection request");
				_askForReconnection = false;
			}
		}
		if (oldState != newOpenVpnHandlerState)
		{
			_logger.LogDebugDump("Updating service state", ("oldState", oldState), ("newState", newOpenVpnHandlerState));
		}
	}

	private void ClearLastError()
	{
		lock (_syncRoot)
		{
			if (_lastException != null)
			{
				_logger.LogDebugDump("Clearing last exception");
			}
			_lastException = null;
		}
	}

	/// <summary>
	/// Stores the exception the provider returns from Clear, which may differ from the one passed
	/// in.
	/// </summary>
	private async Task ClearCredentialProviderAndSetLastError(MeshTechnicalException exception)
	{
		SetLastError(await _credentialsProvider.Clear(exception));
	}

	/// <summary>
	/// The first error wins: while one is stored, later ones are dropped until ClearLastError runs.
	/// For example, a certificate error followed by a connection failure still reports the
	/// certificate error.
	/// </summary>
	private void SetLastError(MeshTechnicalException lastException)
	{
		lock (_syncRoot)
		{
			if (_lastException == null)
			{
				_logger.Log(ELogSeverity.Info, lastException, "Updating last exception");
				_lastException = lastException;
			}
		}
	}

	/// <summary>
	/// Throws if the caller's token is already cancelled, and does nothing once disposal has begun.
	/// Otherwise the configuration is replaced; a new loop task starts when none exists or the last
	/// one finished, and a running loop is asked to reconnect instead.
	/// </summary>
	internal Task StartMainLoop(IVpnConfiguration configuration, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		if (_processTokenSource.IsCancellationRequested)
		{
			return Task.CompletedTask;
		}
		_configuration = configuration.Clone();

		if (_processTask == null || _processTask.IsCompleted)
		{
			_processTask = Task.Run(OpenVpnMainLoop);
			return Task.CompletedTask;
		}
		return AskForReconnection(cancellationToken);
	}

	/// <summary>
	/// The reconnection flag is set, and the last error cleared directly, only when keys aren't
	/// already expiring and no instance is marked running. The timer reset and the signal happen in
	/// every case, so a waiting OpenVpnInitialCheck tries again.
	/// </summary>
	private async Task AskForReconnection(CancellationToken cancellationToken)
	{
		lock (_syncRoot)
		{
			if (!_keysAreAboutToExpire && _openVpnHandlerState != OpenVpnHandlerState.RunningOpenVpn)
			{
				_logger.LogDebugDump("Ask for a reconnection (force key renegociation)");
				_askForReconnection = true;
				_logger.LogDebugDump("Clearing last exception");
				_lastException = null;
			}
		}
		ResetKeyExpirationTimer();

		// The linked source is disposed only once SetAsync is done with its token.
		using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _processTokenSource.Token);
		await _openvpnDataNewEvent.SetAsync(tokenSource.Token);
	}

	private async Task StopMainLoopAsync()
	{
		_logger.Log(ELogSeverity.Info, "Canceling main loop thread.");
		_processTokenSource.Cancel();

		try
		{
			if (_processTask != null)
			{
				await _processTask;
			}
		}
		catch (Exception exception)
		{
			_logger.Log(ELogSeverity.Error, exception , "Exception occurred while joining main loop thread.");
		}
		_logger.Log(ELogSeverity.Info, "Main loop thread canceled.");
	}

	/// <summary>
	/// Calls the operation until isSuccess accepts its result, passing each rejected result to
	/// doSomethingIfRetry and waiting interval between attempts. MeshTechnicalExceptions other than
	/// InternalException are swallowed and retried; any other exception, and cancellation of the
	/// delay, propagates.
	/// </summary>
	private static async Task<T> RetryUntil<T>(Func<CancellationToken, Task<T>> operation, Func<T,bool> isSuccess, Action<T> doSomethingIfRetry, TimeSpan interval, CancellationToken cancellationToken)
	{
		for (;;)
		{
			try
			{
				T result = await operation.Invoke(cancellationToken);
				if (isSuccess(result))
				{
					return result;
				}
				doSomethingIfRetry(result);
			}
			catch (MeshTechnicalException exception) when (exception is not InternalException) // Dismiss exception as we will retry
			{
			}

			await Task.Delay(interval, cancellationToken);
		}
	}

	internal OpenvpnHandlerStatus GetOpenvpnStatus()
	{
		lock (_syncRoot)
		{
			return new OpenvpnHandlerStatus(_openvpnState, _managementState, _openVpnHandlerState, _keysAreAboutToExpire, _keysExpirationTime, _lastException);
		}
	}

	/// <summary>
	/// Set by this handler's first tunnel-up. It makes ConnectionUp fire once and decides whether
	/// DisposeAsync sends the matching ConnectionDown.
	/// </summary>
	private bool _tunnelMountedAtLeastOnce;
	private bool _disposedValue;

	/// <summary>
	/// Only the handler's own _sessionUser is reported; the event's arguments are not used.
	/// </summary>
	private void OnOpenvpnTunnelUp(string sessionUser, string username, string localIp)
	{
		if (_tunnelMountedAtLeastOnce) return;

		_logger.Log(ELogSeverity.Info, "First time the tunnel is mounted for this vpn connection");
		_connectionUpDownEvents.ConnectionUp(_sessionUser);
		_tunnelMountedAtLeastOnce = true;
	}

	/// <summary>
	/// Guarded by _disposedValue, so repeated calls do nothing. The loop is stopped before the key
	/// timer and token source it uses are disposed, and ConnectionDown is sent only when
	/// ConnectionUp was.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		_logger.Log(ELogSeverity.Info, "Closing service, stopping VPN connection if any.");
		if (!_disposedValue)
		{
			_disposedValue = true;
			await StopMainLoopAsync();
			if (_tunnelMountedAtLeastOnce)
			{
				_logger.Log(ELogSeverity.Info, "Last time the tunnel is mounted for this vpn connection");
				_connectionUpDownEvents.ConnectionDown(_sessionUser);
			}
			_keyExpiration?.Dispose();
			_keyExpiration = null;
			_processTask?.Dispose();
			_processTask = null;
			_processTokenSource.Dispose();
		}
	}

	/// <summary>
	/// Hand-off between one instance and the next: the login to send at the next prompt, and
	/// whether the configuration changed while it was being obtained.
	/// </summary>
	private class SyncConfResult
	{
		public bool ConfigurationUpdated;
		public required OpenVpnCredentials OpenVpnCredentials;
	}
}
