namespace SSLVPNService.Services.BRIVAVIK.Result;

/// <summary>
/// Supported tells whether the host check applies. Token is the value returned by it.
/// </summary>
internal sealed class BrivavikHostCheckResult
{
	public required string Token { get; init; }
	public required bool Supported { get; init; }
	/// <summary>
	/// The OpenVPN login that goes with the host check: the user's, or the SSO session's.
	/// </summary>
	public string? Username { get; init; }
	public string? Password { get; init; }
}
