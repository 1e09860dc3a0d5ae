namespace SSLVPNFrontend.Models;

/// <summary>
/// What a connection to a gateway typed in by hand needs: its address and port, the credentials,
/// the OTP code when OTP is on, and the certificate hash the user accepted.
/// </summary>
public class BrivavikManualConnectionParams
{
    public required string Address { get; init; }
    public ushort Port { get; init; }
    public required string User { get; init; }
    public string? Password { get; init; }
    public bool IsOtpEnabled { get; init; }
    public string? Otp { get; init; }
    public string? CertHash { get; init; }
}

/// <summary>An OpenVPN entry of the address book takes the same parameters as a gateway entry.</summary>
public class BrivavikOpenVPNEntryConnectionParams : BrivavikEntryConnectionParams;
