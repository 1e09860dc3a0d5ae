using SSLVPNCommon.Extensions.Exceptions;

namespace SSLVPNService.Services.BRIVAVIK.Result;

/// <summary>
/// Certificates holds the certificate chain presented when a secure connection failed.
/// </summary>
internal sealed class BrivavikCertificateError
{
    public required Error Error { get; init; }

    /// <summary>
    /// Error message
    /// </summary>
    public required string Message { get; init; }

	/// <summary>
	/// List of certificates
	/// </summary>
	public required List<byte[]> Certificates { get; init; }
}
