using System.Diagnostics;

namespace SSLVPNService.Infrastructure;

/// <summary>
/// Child processes the service started (openvpn); those still running are killed when the
/// service exits, so no tunnel outlives it.
/// </summary>
public static class ProcessTracker
{
    private static readonly List<Process> Processes = [];

    static ProcessTracker()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => KillAll();
    }

    public static void Add(Process process)
    {
        lock (Processes)
        {
            Processes.RemoveAll(p => { try { return p.HasExited; } catch { return true; } });
            Processes.Add(process);
        }
    }

    private static void KillAll()
    {
        lock (Processes)
        {
            foreach (var process in Processes)
            {
                try
                {
                    if (!process.HasExited)
                        process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                    // Already gone.
                }
            }
        }
    }
}
