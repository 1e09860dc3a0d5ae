using SharedLogging.Abstractions;

namespace SSLVPNClientFrontend.Services.SessionOwner;

/// <summary>
/// When running on a multi-session machine, there will be an issue with systray to not being available.
/// To handle this, we check that the processes are run in the actual active session of the machine. 
/// </summary>
internal interface ISessionOwnerHandler
{
    /// <summary>
    /// Check if the process is running in the right (active) session of the machine. 
    /// </summary>
    void CheckProcessOwnerIsTheSessionOwner(ILog logger);
}
