/*
 * Lets only one run of an async action proceed at a time. Execute atomically claims a flag, or
 * logs and returns at once if the flag is already taken. It releases the flag when the action
 * completes or throws.
 */
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SSLVPNFrontend.Models;

internal sealed class ReentrancyProtector
{
    private readonly string _actionName;
    private readonly ILog _logger;

    private int _isActionRunning;

    public ReentrancyProtector(string actionName, ILog logger)
    {
        _actionName = actionName;
        _logger = logger;
    }

    public async Task Execute(Func<Task> action)
    {
        // Sets the flag from 0 to 1 only when it is idle. A returned 1 means another call is still
        // awaiting, for example a second click during the first run.
        int isActionRunningOld = Interlocked.CompareExchange(ref _isActionRunning, 1, 0);
        if (isActionRunningOld != 0)
        {
            _logger.LogDebugDump(
                "Skipped an action execution.",
                "Action name", _actionName
            );

            return;
        }

        try
        {
            await action();
        }
        finally
        {
            // Reset action running flag in any case.
            int isActionRunningOldFinally = Interlocked.CompareExchange(ref _isActionRunning, 0, 1);
            // Only the owning call resets the flag, so it should still be 1 here. Otherwise this
            // throws, and that exception replaces any exception from the action.
            if (isActionRunningOldFinally != 1)
            {
                throw new InvalidOperationException();
            }
        }
    }
}
