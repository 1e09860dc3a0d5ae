using SSLVPNCommon.Models.Session;

namespace SSLVPNFrontend;

/// <summary>
/// Watches the expiry of SSO session cookies, one per entry (a null id is the manual mode's
/// cookie): when a cookie expires its callback runs once, on a timer thread.
/// </summary>
public sealed class CookieManager
{
    private readonly Dictionary<int, Timer> _timers = [];
    private Timer? _manualModeTimer;

    public void MonitorSessionCookie(int? entryId, SafeSessionCookie sessionCookie, Action onExpired)
    {
        StopSessionCookieMonitoring(entryId);
        var dueTime = sessionCookie.Expires.ToUniversalTime() - DateTime.UtcNow;
        var timer = new Timer(_ =>
        {
            StopSessionCookieMonitoring(entryId);
            onExpired();
        }, null, dueTime < TimeSpan.Zero ? TimeSpan.Zero : dueTime, Timeout.InfiniteTimeSpan);
        lock (_timers)
        {
            if (entryId is { } id)
                _timers[id] = timer;
            else
                _manualModeTimer = timer;
        }
    }

    public void StopSessionCookieMonitoring(int? entryId)
    {
        lock (_timers)
        {
            if (entryId is { } id)
            {
                if (_timers.Remove(id, out var timer))
                    timer.Dispose();
            }
            else
            {
                _manualModeTimer?.Dispose();
                _manualModeTimer = null;
            }
        }
    }

    public void StopAllSessionCookiesMonitoring()
    {
        lock (_timers)
        {
            foreach (var timer in _timers.Values)
                timer.Dispose();
            _timers.Clear();
            _manualModeTimer?.Dispose();
            _manualModeTimer = null;
        }
    }
}
