using System.Runtime.InteropServices;

namespace SSLVPNService.BRIVAVIK;

/// <summary>
/// The Windows Security Center's view of the installed security products (wscapi.dll).
/// </summary>
internal static class SecurityProviderHelper
{
    public enum WSC_SECURITY_PROVIDER_HEALTH
    {
        WSC_SECURITY_PROVIDER_HEALTH_GOOD = 0,
        WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED = 1,
        WSC_SECURITY_PROVIDER_HEALTH_POOR = 2,
        WSC_SECURITY_PROVIDER_HEALTH_SNOOZE = 3,
    }

    [DllImport("wscapi.dll", SetLastError = true)]
    public static extern int WscGetSecurityProviderHealth(uint providers, out WSC_SECURITY_PROVIDER_HEALTH health);
}
