/*
 * Provides the interchangeable strategies a VPN connection uses to prepare its configuration and
 * obtain OpenVPN credentials. The configuration strategies either hand the work to the BRIVAVIK
 * service or copy an OpenVPN file given inline or by an address book path. The three credential
 * sources share one design: a TaskCompletionSource acts as a single slot. Enqueue fills the slot
 * and swaps in a new completed source when it is already full, Wait awaits the slot, and Peek
 * reads it without blocking and throws when it is empty. Clear (and RemoveFirst in the OTP
 * variant) empties the slot by replacing it with a pending source. The last two classes produce a
 * username and password either from a BRIVAVIK host check or directly from the configuration.
 */
using Org.BouncyCastle.Security;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNCommon.Exceptions;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models.Session;
using SSLVPNCommon.Models.Vpn;
using SSLVPNService.Configuration;
using SSLVPNService.Extensions.Exceptions;
using SSLVPNService.Models.Vpn.Configuration;
using SSLVPNService.Models.Vpn.Configuration.Openvpn;
using SSLVPNService.Models.Vpn.Configuration.Brivavik;
using SSLVPNService.Services.BRIVAVIK.Interfaces;
using SSLVPNService.Services.VPN.Interfaces;
using SSLVPNService.Storage.Sessions.Interfaces;

namespace SSLVPNService.Services.VPN;

/// <summary>
/// Obtains configuration through the BRIVAVIK service for the host user given at construction. Both
/// methods first validate the configuration with CheckBrivavikConfig and only then make the awaited
/// service call.
/// </summary>
internal sealed class VpnServiceGetConfigFromBrivavik : IVpnServiceGetConfig
{
    private readonly ILog _logger;
    private readonly IBrivavikService _brivavikService;
    private readonly string _hostUsername;

    internal VpnServiceGetConfigFromBrivavik(INamedLoggerProvider loggerProvider, string hostUsername, IBrivavikService brivavikService)
    {
        _logger = loggerProvider.GetLogger(nameof(VpnServiceGetConfigFromBrivavik));
        _brivavikService = brivavikService;
        _hostUsername = hostUsername;
        _logger.LogDebugDump("Created.");
    }

    /// <summary>
    /// Validates the configuration and checks that it can be joined, without calling SetupBrivavik.
    /// </summary>
    public async Task InitialCheck(IVpnConfiguration config, CancellationToken token)
    {
        _brivavikService.CheckBrivavikConfig(config);
        _logger.Log(ELogSeverity.Info, "Setting up BRIVAVIK config locally");
        await _brivavikService.CheckBrivavikIsJoinable(config, _hostUsername, token);
    }

    public async Task<bool> GetConfiguration(IVpnConfiguration config, CancellationToken token)
    {
        _brivavikService.CheckBrivavikConfig(config);
        _logger.Log(ELogSeverity.Info, "Setting up BRIVAVIK config locally");
        var result = await _brivavikService.SetupBrivavik(config, _hostUsername, token);
        // Reports whether SetupBrivavik changed the configuration. Callers get true only when the
        // service result says it was updated.
        return result.ConfigurationUpdated;
    }
}

/// <summary>
/// Places an OpenVPN configuration file in the working directory through OpenvpnSettings, taking it
/// from inline file content or from an address book path.
/// </summary>
internal sealed class VpnServiceGetConfigOpenVpn : IVpnServiceGetConfig
{
    private readonly ILog _logger;
    private readonly OpenvpnSettings _openVpnConfiguration;

    internal VpnServiceGetConfigOpenVpn(INamedLoggerProvider loggerProvider, OpenvpnSettings openVpnConfiguration)
    {
        _logger = loggerProvider.GetLogger(nameof(VpnServiceGetConfigOpenVpn));
        _openVpnConfiguration = openVpnConfiguration;
        _logger.LogDebugDump("Created.");
    }

    /// <summary>
    /// Only the runtime type is checked here; sources and options are examined later by
    /// GetConfiguration. The method returns an already completed task.
    /// </summary>
    public Task InitialCheck(IVpnConfiguration config, CancellationToken c)
    {
        if (config is not OpenvpnConfiguration)
            throw new InvalidParameterException("Configuration is not an OpenvpnConfiguration object");
        return Task.CompletedTask;
    }

    public async Task<bool> GetConfiguration(IVpnConfiguration config, CancellationToken token)
    {
        var ovpnConfig = config as OpenvpnConfiguration;
        if (ovpnConfig is null)
            throw new InvalidParameterException("Configuration is not an OpenvpnConfiguration object");

        // Inline content without an Id means the file came with the query. It is written through
        // OpenvpnSettings, and ConfigPath is then overwritten with the settings' file path so that
        // later steps use the written copy.
        if (ovpnConfig.ConfigFileContent != null && !ovpnConfig.Id.HasValue)
        {
            _logger.Log(ELogSeverity.Info, "Using simple OpenVPN config file from query");
            if (!await _openVpnConfiguration.UpdateWithOvpnFileContent(ovpnConfig.ConfigFileContent))
                throw new BadRequestException(Error.ConfigFileCannotBeCopied, "Could not copy OpenVPN file to working dir.");

            ovpnConfig.ConfigPath = OpenvpnSettings.GetConfigFilePath();
        }
        else if (ovpnConfig.ConfigPath != null && ovpnConfig.Id.HasValue)
        {
            // A path together with an Id means an address book entry, and that file is copied
            // instead. Any other combination, such as no Id and no content, or an Id without a
            // path, reaches the else branch and throws.
            _logger.Log(ELogSeverity.Info, "Using OpenVPN config from addressbook");
            if (!_openVpnConfiguration.UpdateWithOvpnFile(ovpnConfig.ConfigPath))
                throw new BadRequestException(Error.ConfigFileCannotBeCopied, "Could not copy OpenVPN file to working dir.");
        }
        else
        {
            _logger.LogDump(ELogSeverity.Error, "Connection type selected but no config file provided.",
                "ConnectionType", ConnectionType.OpenVpn);
            throw new InternalException(Error.ServiceInternalError, "Connection type not implemented.");
        }

        // Runs only after one of the branches above has succeeded, so a missing or uncopyable
        // source is reported before this check.
        if (config.ContainsForbiddenOptions())
        {
            _logger.Log(ELogSeverity.Error, "OpenVPN configuration file contains up or down scripts that may not be secure.");
            throw new BadRequestException(Error.OpenVpnConfigFileContainsUnsecureScripts,
                "The OpenVPN configuration file contains up or down scripts that may not be secure.");
        }

        return false; // No need to use host configuration in this config
    }
}

/// <summary>
/// Supplies credentials from a stored session cookie instead of a password. The cookie login
/// becomes the username and the password stays null.
/// </summary>
internal sealed class VpnServiceGetCredentialsCookieSession : IVpnServiceGetCredentials
{
    private readonly ILog _logger;
    /// <summary>
    /// Not readonly because Enqueue, Clear and Peek replace it to empty or refill the slot.
    /// </summary>
    private TaskCompletionSource<SessionCookie> _sessionCookie;
    private readonly ISessionsRepository _sessionsRepository;
    private readonly string _hostUsername;
    private readonly IBrivavikConfiguration _brivavikConfiguration;

    internal VpnServiceGetCredentialsCookieSession(IBrivavikConfiguration brivavikConfiguration, ISessionsRepository sessionsRepository,
        string hostUsername, INamedLoggerProvider loggerProvider)
    {
        _logger = loggerProvider.GetLogger(nameof(VpnServiceGetCredentialsCookieSession));
        _sessionsRepository = sessionsRepository;
        _brivavikConfiguration = brivavikConfiguration;
        _hostUsername = hostUsername;
        _sessionCookie = new TaskCompletionSource<SessionCookie>();
        _logger.LogDebugDump("Created.");
    }

    public async Task Enqueue(VpnCredentials credentials)
    {
        // for VpnServiceCredentialsCookieSession, we received null credentials because we don't use them
        var sessionCookie =
            await _sessionsRepository.GetSessionCookie(_brivavikConfiguration.Address, _brivavikConfiguration.Id, _hostUsername);
        // The cookie is looked up by BRIVAVIK address, BRIVAVIK id and host user. A missing
        // cookie, or one for which IsAboutToExpire(5) is true, is rejected before the slot is
        // touched, so the slot keeps its previous state.
        if (sessionCookie is null || sessionCookie.IsAboutToExpire(5))
        {
            _logger.Log(ELogSeverity.Warn, "No session cookie found");
            throw new BadRequestException(Error.SessionIdNotFound, "No session cookie found");
        }
        _logger.LogDebugDump("Got cookie session");

        // TrySetResult fails when the slot already holds a cookie. The slot is then replaced with
        // a new source completed with the newer cookie. Waiters on the old task keep the old
        // value, while later Wait and Peek calls see the new one.
        if (!_sessionCookie.TrySetResult(sessionCookie))
        {
            _sessionCookie = new TaskCompletionSource<SessionCookie>();
            _sessionCookie.SetResult(sessionCookie);
        }
    }

    public Task<MeshTechnicalException> Clear(MeshTechnicalException reason)
    {
        _sessionCookie = new TaskCompletionSource<SessionCookie>();
        // Maps OpenVpnAuthenticationFailed to SessionIdNotFound; every other reason is returned
        // unchanged.
        var newReason = reason.Error is Error.OpenVpnAuthenticationFailed ?
            new BadRequestException(Error.SessionIdNotFound, "No session cookie found") :
            reason;

        return Task.FromResult(newReason);
    }

    public OpenVpnCredentials Peek()
    {
        try
        {
            // A pending slot falls through to the throw below. A completed slot whose cookie is
            // now about to expire is reset, so the next Wait blocks until a fresh cookie is
            // enqueued.
            if (_sessionCookie.Task.IsCompleted)
            {
                // To avoid reconnection issues, we must enqueue only valid session cookie
                var result = _sessionCookie.Task.Result;
                if (!result.IsAboutToExpire(5))
                {
                    return new OpenVpnCredentials(result.Login, null);
                }
                _sessionCookie = new TaskCompletionSource<SessionCookie>();
            }
        }
        catch (Exception e)
        {
            _logger.Log(ELogSeverity.Error, e, "Failed to get result");
        }

        throw new BadRequestException(Error.SessionIdNotFound, "No session cookie found");
    }

    public Task Wait(CancellationToken cancellationToken)
    {
        // Awaits the slot as it is at the time of the call. A Wait started before Enqueue or Clear
        // swaps the slot keeps observing the old task, and it ends early if the token is
        // cancelled.
        return _sessionCookie.Task.WaitAsync(cancellationToken);
    }

    public Task RemoveFirst(CancellationToken cancellationToken)
    {
        // Nothing to do with this implementation because a new session cookie is requested before each connection
        return Task.CompletedTask;
    }
}

/// <summary>
/// Plain username and password source. The constructor's credentials are kept only to detect
/// changes, while Peek returns whatever Enqueue last stored.
/// </summary>
internal sealed class VpnServiceGetCredentialsPassword : IVpnServiceGetCredentials
{
    private readonly ILog _logger;
    private readonly OpenVpnCredentials _credentials;
    private TaskCompletionSource<OpenVpnCredentials> _effectiveCredentials;
    /// <summary>
    /// Set by Clear and never reset. After any clear, an empty slot is reported by Peek as an
    /// authentication failure instead of a missing prompt.
    /// </summary>
    private bool _credentialCleared;

    internal VpnServiceGetCredentialsPassword(VpnCredentials credentials, INamedLoggerProvider loggerProvider)
    {
        _logger = loggerProvider.GetLogger(nameof(VpnServiceGetCredentialsPassword));
        _credentials = new OpenVpnCredentials(credentials.User, credentials.Password);
        _effectiveCredentials = new TaskCompletionSource<OpenVpnCredentials>();
        _logger.LogDebugDump("Created.");
    }

    public Task Enqueue(VpnCredentials credentials)
    {
        // We warn user if creds change
        if(!string.Equals(_credentials.Username, credentials.User))
        {
            _logger.Log(ELogSeverity.Warn, "Username have changed");
        }
        if(!string.Equals(_credentials.Password, credentials.Password))
        {
            _logger.Log(ELogSeverity.Warn, "Password have changed. It should not happens");
        }
        // Changed usernames or passwords are only logged and still accepted. An OTP-enabled
        // request is refused because this source serves password-only tunnels.
        if (credentials.OneTimePasswordEnabled)
        {
            _logger.Log(ELogSeverity.Warn, "OTP should not been enabled");
            throw new BadRequestException(Error.OpenVpnPromptHasDisappeared,
                "OTP is enabled but it was not on the first connection of this tunnel");
        }

        var effectiveCredentials = new OpenVpnCredentials(credentials.User, credentials.Password);
        // A second Enqueue overwrites the stored credentials by swapping in a new completed
        // source, as in the cookie variant.
        if (!_effectiveCredentials.TrySetResult(effectiveCredentials))
        {
            _effectiveCredentials = new TaskCompletionSource<OpenVpnCredentials>();
            _effectiveCredentials.SetResult(effectiveCredentials);
        }

        return Task.CompletedTask;
    }

    public Task<MeshTechnicalException> Clear(MeshTechnicalException reason)
    {
        _effectiveCredentials = new TaskCompletionSource<OpenVpnCredentials>();
        _credentialCleared = true;
        return Task.FromResult(reason);
    }

    public OpenVpnCredentials Peek()
    {
        try
        {
            if (_effectiveCredentials.Task.IsCompleted)
            {
                return _effectiveCredentials.Task.Result;
            }
        }
        catch (Exception e)
        {
            _logger.Log(ELogSeverity.Error, e, "Failed to get result");
        }

        // Example: Enqueue, then Clear, then Peek throws OpenVpnAuthenticationFailed. Peek before
        // any Enqueue throws OpenVpnPromptHasDisappeared.
        throw _credentialCleared ? new BadRequestException(Error.OpenVpnAuthenticationFailed, "Password is not valid")
        : new BadRequestException(Error.OpenVpnPromptHasDisappeared, "No openvpn credentials has been set");
    }

    public Task Wait(CancellationToken cancellationToken)
    {
        return _effectiveCredentials.Task.WaitAsync(cancellationToken);
    }

    public Task RemoveFirst(CancellationToken cancellationToken)
    {
        // Nothing to do with this implementation because we don't enqueue new credentials
        return Task.CompletedTask;
    }
}
/// <summary>
/// Password plus one-time password source. The constructor throws when the initial credentials do
/// not have OTP enabled, so every instance starts from an OTP-enabled request.
/// </summary>
internal sealed class VpnServiceGetCredentialsPasswordWithOtp : IVpnServiceGetCredentials
{
    private readonly ILog _logger;
    private readonly OpenVpnCredentials _credentials;
    private TaskCompletionSource<OpenVpnCredentials> _effectiveCredentials;

    internal VpnServiceGetCredentialsPasswordWithOtp(VpnCredentials credentials, INamedLoggerProvider loggerProvider)
    {
        _logger = loggerProvider.GetLogger(nameof(VpnServiceGetCredentialsPasswordWithOtp));
        if (!credentials.OneTimePasswordEnabled)
        {
            _logger.Log(ELogSeverity.Error, "OTP should been enabled");
            throw new BadRequestException(Error.OpenVpnPromptHasDisappeared, "OTP should been enabled");
        }
        _credentials = new OpenVpnCredentials(credentials.User, credentials.Password);
        _effectiveCredentials = new TaskCompletionSource<OpenVpnCredentials>();
        _logger.LogDebugDump("Created.");
    }

    public Task Enqueue(VpnCredentials credentials)
    {
        // We warn user if creds change
        if (!string.Equals(_credentials.Username, credentials.User))
        {
            _logger.Log(ELogSeverity.Warn, "Username have changed. It should not happens");
        }
        if (!string.Equals(_credentials.Password, credentials.Password))
        {
            _logger.Log(ELogSeverity.Warn, "Password have changed. It should not happens");
        }
        // Every enqueued request must also have OTP enabled. A request without it is refused
        // instead of being sent as a plain password.
        if (!credentials.OneTimePasswordEnabled)
        {
            _logger.Log(ELogSeverity.Warn, "OTP should been enabled");
            throw new BadRequestException(Error.OpenVpnPromptHasDisappeared,
                "OTP is not enabled but it was on the first connection of this tunnel");
        }

        // We must enable password + OTP because the config file does not support it
        var cred = credentials.Password + credentials.OneTimePassword;
        // The OTP is appended to the password with no separator. For example, password "secret"
        // and OTP "123456" give "secret123456"; string concatenation treats a null part as empty.
        var effectiveCredentials = new OpenVpnCredentials(credentials.User, cred);
        if (!_effectiveCredentials.TrySetResult(effectiveCredentials))
        {
            _effectiveCredentials = new TaskCompletionSource<OpenVpnCredentials>();
            _effectiveCredentials.SetResult(effectiveCredentials);
        }

        return Task.CompletedTask;
    }

    public Task<MeshTechnicalException> Clear(MeshTechnicalException reason)
    {
        _effectiveCredentials = new TaskCompletionSource<OpenVpnCredentials>();
        // Empties the slot and returns the reason unchanged. Unlike the password variant, no flag
        // is kept, so a later Peek reports OpenVpnMissingCredentials.
        return Task.FromResult(reason);
    }

    public OpenVpnCredentials Peek()
    {
        try
        {
            if (_effectiveCredentials.Task.IsCompleted)
            {
                return _effectiveCredentials.Task.Result;
            }
        }
        catch (Exception e)
        {
            _logger.Log(ELogSeverity.Error, e, "Failed to get result");
        }

        throw new BadRequestException(Error.OpenVpnMissingCredentials, "No openvpn credentials has been set");
    }

    public Task Wait(CancellationToken cancellationToken)
    {
        return _effectiveCredentials.Task.WaitAsync(cancellationToken);
    }

    public Task RemoveFirst(CancellationToken cancellationToken)
    {
        // Create a new instance of _effectiveCredentials to ensure that every Peek is blocking until the next Enqueue
        _effectiveCredentials = new TaskCompletionSource<OpenVpnCredentials>();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Gets OpenVPN credentials from the username and password that the BRIVAVIK host check returns.
/// The check runs for the session user, with the administrator flag given at construction.
/// </summary>
internal sealed class VpnServiceGetOpenVpnPasswordFromHostCheck : IVpnServiceGetOpenVpnPassword
{
    private readonly ILog _logger;
    private readonly IBrivavikService _brivavikService;
    private readonly string _sessionUser;
    private readonly bool _userCanBeAdministrator;

    internal VpnServiceGetOpenVpnPasswordFromHostCheck(INamedLoggerProvider loggerProvider, IBrivavikService brivavikService, string sessionUser, bool userCanBeAdministrator)
    {
        _logger = loggerProvider.GetLogger(nameof(VpnServiceGetOpenVpnPasswordFromHostCheck));
        _brivavikService = brivavikService;
        _sessionUser = sessionUser;
        _userCanBeAdministrator = userCanBeAdministrator;
        _logger.LogDebugDump("Created.");
    }

    public async Task<OpenVpnCredentials> GetCredentials(IVpnConfiguration config, CancellationToken token)
    {
        var hostCheckResult = await _brivavikService.DoHostCheck(config, _sessionUser, _userCanBeAdministrator, token);
        return new OpenVpnCredentials(hostCheckResult.Username, hostCheckResult.Password);
    }
}

/// <summary>
/// Builds OpenVPN credentials directly from the configuration's own Credentials, without calling
/// any service.
/// </summary>
internal sealed class VpnServiceGetOpenVpnPasswordOvpnFile : IVpnServiceGetOpenVpnPassword
{
    private readonly ILog _logger;

    internal VpnServiceGetOpenVpnPasswordOvpnFile(INamedLoggerProvider loggerProvider)
    {
        _logger = loggerProvider.GetLogger(nameof(VpnServiceGetOpenVpnPasswordOvpnFile));
        _logger.LogDebugDump("Created.");
    }

    public Task<OpenVpnCredentials> GetCredentials(IVpnConfiguration? config, CancellationToken token)
    {
        OpenVpnCredentials result;
        // Comparing with true treats a null config or null Credentials as OTP disabled. That case
        // reaches the else branch, where null-conditional access yields a null user and null
        // password.
        if (config?.Credentials?.OneTimePasswordEnabled == true)
        {
            _logger.LogDebugDump("Use Password + OTP");
            // Password and OTP are concatenated without a separator, the same way as in the OTP
            // credential source.
            var credentials = config.Credentials.Password + config.Credentials.OneTimePassword;
            result = new OpenVpnCredentials(config.Credentials?.User, credentials);
        }
        else
        {
            _logger.LogDebugDump("Use Password only");
            result = new OpenVpnCredentials(config?.Credentials?.User, config?.Credentials?.Password);
        }
        // The result is computed synchronously and returned as an already completed task.
        return Task.FromResult(result);
    }
}
