/*
 * Starts and stops VPN connections for a peer and hands the connection work itself to IVpnService.
 * StartVpnKeepalive runs StartOrContinueSslVpn through a shared RetriggerableSingleInstanceTask.
 * When the request carries an address book Id, that method loads the stored entry and merges
 * selected request fields into it; otherwise it clones the request, and then it connects. Inside
 * the task, failed Results become exceptions, and at the public boundary exceptions become failed
 * Results again. StopVpnKeepalive stops the task first and then closes the VPN.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using LanguageExt.Common;
using Microsoft.Extensions.DependencyInjection;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Models.Vpn;
using SharedLogging.Abstractions.Extensions;
using SSLVPNService.Models.IPCPeer;
using SSLVPNService.Models.Vpn.Configuration;
using SSLVPNService.Models.Vpn.Configuration.Openvpn;
using SSLVPNService.Models.Vpn.Configuration.Brivavik;
using SSLVPNService.Services.AddressBook.Interfaces;
using SSLVPNService.Services.Keepalive.Interfaces;
using SSLVPNService.Services.VPN.Interfaces;
using SharedLogging.Abstractions;
using Error = SSLVPNCommon.Extensions.Exceptions.Error;

namespace SSLVPNService.Services.Keepalive;

public sealed class VpnKeepAliveService : SharedTools.DisposableBase, IVpnKeepAliveService
{
    private readonly ILog _logger;
    private readonly IVpnService _vpnService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Start, stop and dispose all go through this single task object, so the start logic and
    /// StopVpnKeepalive act on the same state.
    /// </summary>
    private readonly Helpers.RetriggerableSingleInstanceTask _startConnectingTask = new();

    public VpnKeepAliveService(
        INamedLoggerProvider loggerProvider,
        IVpnService vpnService,
        IServiceProvider serviceProvider)
    {
        this._logger = loggerProvider.GetLogger(nameof(VpnKeepAliveService));
        this._vpnService = vpnService;
        this._serviceProvider = serviceProvider;

        this._logger.LogDebugDump("Created.");
    }

    /// <summary>
    /// Used to start Ssl VPN and Openvpn connections.
    /// </summary>
    /// <returns>Status of the started VPN connection.</returns>
    public async Task<Result<VpnStatus>> StartVpnKeepalive(IVpnConfiguration config, PeerData peer)
    {
        try
        {
            VpnStatus vpnProcess =
                await this._startConnectingTask.StartOrRestart(
                    async ct => await this.StartOrContinueSslVpn(config, peer, ct));
            return vpnProcess;
        }
        catch (Exception ex)
        {
            // Any exception from the address book lookup, the connection attempt or the task
            // itself ends up here as a failed Result, so this method does not throw.
            return new Result<VpnStatus>(ex);
        }
    }

    // Uses ThrowIfFailure in a task context so it can throw an exception that can be handled by the
    // RetriggerableSingleInstanceTask
    private static T ThrowIfFailure<T>(Result<T> result) => result.Match(x => x, ex => throw ex);

    /// <summary>
    /// Main method that manages the VPN start/restart.
    /// </summary>
    private async Task<VpnStatus> StartOrContinueSslVpn(IVpnConfiguration config,
        PeerData peer,
        CancellationToken cancellationToken)
    {
        IVpnConfiguration finalConfig;

        // Without an Id the request is the whole configuration; it is cloned so later steps work
        // on a separate object from the caller's.
        if (config.Id is null)
        {
            // When the request does not provide any address book Id we assume that a connection will be performed via BRIVAVIK with credentials directly provided in the request
            finalConfig = config.Clone();
        }
        else
        {
            // When the request contains an address book Id, we check if the session contains alterations like a modified OTP, etc
            // and perform the final merge.

            this._logger.LogDebugDump("Requested config contains an address book Id, retrieving config from address book.",
                "User", peer.UserName, "Id", config.Id);

            using IServiceScope scope = this._serviceProvider.CreateScope();
            // The scope is disposed when this else block ends, so the address book service is used
            // only for this lookup.
            var addressBookService = scope.ServiceProvider.GetRequiredService<IAddressBookService>();

            IAddressBookEntry entry;

            try
            {
                Result<IAddressBookEntry> entryResult = await addressBookService.GetAddressBookEntry(config.Id.Value, config.AddressBookPassword);
                entry = ThrowIfFailure(entryResult);
            }
            catch (Exception ex)
            {
                // Logged as fatal and rethrown so the failure still reaches StartVpnKeepalive and
                // becomes its failed Result.
                this._logger.LogDump(ELogSeverity.Fatal, ex, "Cannot get address book entry");
                throw;
            }

            // From here the stored entry is the base, and the request overrides only the fields
            // merged below, depending on the configuration type.
            finalConfig = this._vpnService.GetVpnConfigFromAddressBookEntry(entry);

            if (finalConfig is BrivavikDirectConfiguration brivavik)
            {
                // Merge user credentials with what was set in address book:
                if (config.Credentials is not null)
                {
                    brivavik.Credentials = config.Credentials;
                }

                if (config is BrivavikDirectConfiguration directConfig)
                {
                    // Address and CertHash override the stored values only when the request is
                    // also a direct configuration and the value is non-empty; for example, a
                    // request Address of "" keeps the address book's address.
                    if (!string.IsNullOrEmpty(directConfig.Address))
                    {
                        brivavik.Address = directConfig.Address;
                    }

                    if (!string.IsNullOrEmpty(directConfig.CertHash))
                    {
                        brivavik.CertHash = directConfig.CertHash;
                    }
                }
            }
            else if (finalConfig is BrivavikSsoConfiguration ssoConfig)
            {
                // Unlike the direct case, both fields are always overwritten, so if the request is
                // not an SSO configuration they become null.
                ssoConfig.Credentials = (config as BrivavikSsoConfiguration)?.Credentials;
                ssoConfig.CertHash = (config as BrivavikSsoConfiguration)?.CertHash;
            }
            else if (finalConfig is OpenvpnConfiguration openvpnConfig)
            {
                // For OpenVPN only non-null request credentials are merged, and every other field
                // comes from the address book.
                if (config.Credentials is not null)
                {
                    openvpnConfig.Credentials = config.Credentials;
                }
            }
        }

        this._logger.LogDebugDump("Starting new VPN connection");

        Result<VpnStatus> openvpnProcessResult =
            await this._vpnService.ConnectVpnAsync(finalConfig, peer, cancellationToken);
        VpnStatus openvpnProcess = ThrowIfFailure(openvpnProcessResult);
        // The one-time password is reset only after a Connected state, so any other outcome leaves
        // it in place.
        if (openvpnProcess.OpenvpnState == OpenvpnState.Connected)
        {
            finalConfig.Credentials?.ResetOneTimePassword();
        }
        else
        {
            this._logger.LogDebugDump("VPN connection not started");
        }

        return openvpnProcess;
    }

    public VpnStatus GetVpnStatus(string hostUser)
    {
        try
        {
            // Any exception from the VPN service gives a default-constructed status instead of
            // propagating.
            var result = this._vpnService.GetVpnStatus(hostUser);
            return result;
        }
        catch // On failure, return default values
        {
            return new VpnStatus();
        }
    }

    public Result<VpnScriptContent> GetUserScriptToExecute(string hostUser)
    {
        return this._vpnService.GetUserScriptToExecute(hostUser);
    }

    public async Task<Result<Unit>> StopVpnKeepalive()
    {
        this._logger.LogDebugDump("Stopping VPN connection");

        try
        {
            // Only these two error kinds are swallowed so the close below still runs; any other
            // exception escapes this method instead of becoming a failed Result.
            await this._startConnectingTask.StopIfRunning();
        }
        catch (MeshTechnicalException ex)
            when (ex.Error is Error.ServiceInternalError or Error.InvalidInput)
        {
        }

        // Close openvpn's connection
        this._logger.LogDebugDump("Closing OpenVPN connection if any");
        // Runs whether or not a start task was running.
        Result<Unit> closeResult = await this._vpnService.CloseVpn();

        return closeResult;
    }

    protected override void DisposeManagedResources()
    {
        // DisposeManagedResources is synchronous, so the asynchronous dispose runs on the thread
        // pool and this thread blocks until it completes.
        Task.Run(this._startConnectingTask.DisposeAsync).GetAwaiter().GetResult();
    }
}
