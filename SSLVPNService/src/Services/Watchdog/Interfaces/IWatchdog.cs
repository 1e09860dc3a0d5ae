/*
 * Watchdog that is set up with an interval, reset, and later removed.
 */
namespace SSLVPNService.Services.Watchdog.Interfaces
{
    public interface IWatchdog
    {
        void InitWatchdog(TimeSpan interval);

        void ResetWatchdog();

        void RemoveWatchdog();
    }
}
