/*
 * Carries one required flag, ConfigurationUpdated, returned by SetupBrivavik's configuration
 * retrieval.
 */
namespace SSLVPNService.Services.BRIVAVIK.Result;

internal sealed class BrivavikRetrieveConfigResult
{
	public required bool ConfigurationUpdated { get; init; }
}
