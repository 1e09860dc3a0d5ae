/*
 * Carries a single required Hash string as an operation result.
 */
namespace SSLVPNService.Services.BRIVAVIK.Result;

internal sealed class BrivavikHashResult
{
	public required string Hash { get; init; }
}
