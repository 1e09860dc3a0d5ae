namespace SSLVPNService.Services.Watchdog.Interfaces;

/// <summary>
/// Closes the tunnel when its owner stops asking for its status.
/// </summary>
public interface IWatchdogService : IWatchdog
{
}
