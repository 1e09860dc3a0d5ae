/*
 * Snapshot of one VPN connection for the frontend. Required properties give its identity, state,
 * credentials and certificate errors. Most properties are init-only, but the address, the
 * credentials, the OTP flag and the cert hash can still be set. The computed flags derive UI state
 * from Status alone.
 */
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models.Vpn;
using SSLVPNCommon.Utils.Certificate;
using System;
using System.Collections.Generic;

namespace SSLVPNFrontend.Models;

public class ConnectionData
{
    public required int? EntryId { get; init; }
    public required ConnectionStatus Status { get; init; }
    public required OpenvpnState OpenvpnState { get; init; }
    public required ConnectionType Type { get; init; }
    public required string Name { get; init; }
    public required string Address { get; set; }
    public required List<CertificateDetails> CertificateErrorChain { get; init; }
    public required string CertificateErrors { get; init; }
    public required Error? ErrorCode { get; init; }
    public required string ErrorMessage { get; init; }
    public required string KeyExpiration { get; init; }
    public required string Login { get; set; }
    public required string Password { get; set; }
    public required string OtpCode { get; set; }
    public required bool IsOtpEnabled { get; set; }
    public required ushort Port { get; init; }
    public required string OvpnFilePath { get; init; }
    public required Func<string> AcceptCertificateHandler { get; init; }
    public string? CertHash { get; set; }
    /// <summary>
    /// True for the idle and failed statuses from which a new attempt may start. Connected,
    /// Connecting, Disconnecting, TotpNeeded and WaitingForBrowserCallback give false, so a retry
    /// cannot start while one of those is active.
    /// </summary>
    public bool CanTryConnect => Status is
        ConnectionStatus.Disconnected
        or ConnectionStatus.DisconnectedByError
        or ConnectionStatus.DisconnectedByUser
        or ConnectionStatus.ErrorOnConnect
        or ConnectionStatus.ErrorOnCertificateValidation
        or ConnectionStatus.NotComplete;
    public required ConnectionSource Source { get; init; }
    /// <summary>
    /// Each Is flag tests exactly one status, except IsDisconnected, which groups three. Status is
    /// init-only, so these values never change for a given instance.
    /// </summary>
    public bool IsConnected => Status is ConnectionStatus.Connected;
    public bool IsConnecting => Status is ConnectionStatus.Connecting;
    /// <summary>
    /// DisconnectedByError and DisconnectedByUser also count as disconnected here.
    /// </summary>
    public bool IsDisconnected => Status is ConnectionStatus.Disconnected or ConnectionStatus.DisconnectedByError or ConnectionStatus.DisconnectedByUser;
    public bool IsErrorOnCertificateValidation => Status is ConnectionStatus.ErrorOnCertificateValidation;
    public bool IsErrorOnConnect => Status is ConnectionStatus.ErrorOnConnect;
    public bool IsNotComplete => Status is ConnectionStatus.NotComplete;
    public bool IsDisconnecting => Status is ConnectionStatus.Disconnecting;
    public bool IsTotpNeeded => Status is ConnectionStatus.TotpNeeded;
    public bool IsWaitingForBrowserCallback => Status is ConnectionStatus.WaitingForBrowserCallback;
}
