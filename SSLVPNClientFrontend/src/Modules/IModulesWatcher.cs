using System.Collections.Generic;
using System.Threading.Tasks;
using ModuleApi;

namespace SSLVPNClientFrontend.Modules;

/// <summary>
/// Used to start / reset / stop modules watchers.
/// </summary>
internal interface IModulesWatcher
{
    /// <summary>
    /// Modules arrive already ordered; starting is awaitable while Stop is synchronous.
    /// </summary>
    Task StartAndWatchModules(IReadOnlyCollection<IModuleApi> orderedModules);
    void Stop(IReadOnlyCollection<IModuleApi> loadedModules);
}
