namespace SSLVPNService.Services.BRIVAVIK.Result;

/// <summary>
/// Supported tells whether the host check applies. Token is the value returned by it.
/// </summary>
internal sealed class BrivavikHostCheckResult
{
	public required string Token { get; init; }
	public required bool Supported { get; init; }
}
