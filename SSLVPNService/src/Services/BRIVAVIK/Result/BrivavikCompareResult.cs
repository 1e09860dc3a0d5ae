/*
 * Carries a single required flag, HashAreEquals, as an operation result.
 */
namespace SSLVPNService.Services.BRIVAVIK.Result;

internal sealed class BrivavikCompareResult
{
	public required bool HashAreEquals { get; init; }
}
