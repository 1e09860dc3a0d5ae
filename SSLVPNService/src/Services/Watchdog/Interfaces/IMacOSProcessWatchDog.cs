namespace SSLVPNService.Services.Watchdog.Interfaces;

/// <summary>
/// Closes the tunnel when the macOS process that opened it is gone.
/// </summary>
public interface IMacOSProcessWatchDog : IWatchdog
{
}
