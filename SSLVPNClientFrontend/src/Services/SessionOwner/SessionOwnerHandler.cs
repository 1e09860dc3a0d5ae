using System.Diagnostics;
using System.Runtime.InteropServices;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;

namespace SSLVPNClientFrontend.Services.SessionOwner;

/// <summary>
/// On Windows the process must run in the active console session; elsewhere each graphical
/// session belongs to its own user and there is nothing to check.
/// </summary>
internal sealed class SessionOwnerHandler : ISessionOwnerHandler
{
    public void CheckProcessOwnerIsTheSessionOwner(ILog logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var processSession = (uint)Process.GetCurrentProcess().SessionId;
        var activeSession = WTSGetActiveConsoleSessionId();
        logger.LogDebugDump("Checking session owner.", "ProcessSession", processSession, "ActiveSession", activeSession);
        if (processSession != activeSession)
        {
            throw new UnauthorizedAccessException("The process does not run in the active session.");
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();
}
