/*
 * Keeps an in-memory status record for each user host, with every read and write taken under one
 * shared lock. Both methods create a missing entry on first use and stamp it with the current
 * time. As a result, the first read already reports a last address book update time.
 */
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNCommon.Models.Status;

namespace SSLVPNService.Services.Status;

internal sealed class StatusService : IStatusService
{
    private readonly ILog _logger;
    private readonly object _lock = new();
    private readonly Dictionary<string, ServiceStatus> _status = new();

    public StatusService(INamedLoggerProvider loggerProvider)
    {
        _logger = loggerProvider.GetLogger(nameof(StatusService));
    }

    public ServiceStatus GetStatus(string userHost)
    {
        lock (_lock)
        {
            // A user host not seen before gets an entry stamped now, so callers never receive a
            // missing status. A null userHost makes the dictionary lookup throw.
            if (!_status.ContainsKey(userHost))
            {
                _logger.LogDebugDump("Create Status information (Get)", "user", userHost);
                _status.Add(userHost, new ServiceStatus
                {
                    LastAddressBookUpdateTime = DateTimeOffset.Now
                });
            }
            return _status[userHost];
        }
    }

    public void SetAddressBookUpdateTime(string userHost)
    {
        lock (_lock)
        {
            if (!_status.ContainsKey(userHost))
            {
                _logger.LogDebugDump("Create Status information (Set)", "user", userHost);
                _status.Add(userHost, new ServiceStatus
                {
                    LastAddressBookUpdateTime = DateTimeOffset.Now
                });
            }
            else
            {
                // The existing record is changed in place. A status object returned earlier by
                // GetStatus therefore shows the new time.
                _status[userHost].LastAddressBookUpdateTime = DateTimeOffset.Now;
            }
        }
    }
}
