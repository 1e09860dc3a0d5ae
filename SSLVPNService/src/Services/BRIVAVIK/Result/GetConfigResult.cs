/*
 * Carries a single required stream, ZipContent, as an operation result.
 */
namespace SSLVPNService.Services.BRIVAVIK.Result;

internal sealed class GetConfigResult
{
	public required Stream ZipContent { get; init; }
}
