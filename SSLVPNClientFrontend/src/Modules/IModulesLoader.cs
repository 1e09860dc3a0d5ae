using System.Collections.Generic;
using System.Threading.Tasks;
using ModuleApi;

namespace SSLVPNClientFrontend.Modules;

/// <summary>
/// UnloadModules returns a Task, so await it before exiting so that every loaded module has
/// finished disposing.
/// </summary>
interface IModulesLoader
{
    /// <summary>
    /// Get all the loaded modules.
    /// </summary>
    IReadOnlyCollection<IModuleApi> LoadedModules { get; }

    /// <summary>
    /// Load modules based on a collection of module id. It will also load their dependencies.
    /// </summary>
    void LoadModules(IReadOnlyCollection<string> moduleKeys);

    /// <summary>
    /// It will properly dispose the modules and unload all the modules of the app.
    /// </summary>
    Task UnloadModules();

    /// <summary>
    /// Get module by its key.
    /// </summary>
    IModuleApi GetModuleByKey(string key);
}
