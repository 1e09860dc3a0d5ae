using Avalonia.Platform;
using ModuleApi;

namespace SSLVPNClientFrontend.Services.SystemTray;

internal interface ISystemTrayService
{
    void Initialize();
    Task AddModuleToTrayIcon(IModuleApi module);
    /// <summary>
    /// Removal is by module key, while adding takes the module itself.
    /// </summary>
    Task RemoveModuleFromTrayIcon(string moduleName);

    /// <summary>
    /// Used to update the systray icon based on the module key+state.
    /// </summary>
    /// <param name="moduleKey">Module key</param>
    /// <param name="moduleState">Module state</param>
    Task UpdateSystrayGlobalState(string moduleKey, EModuleState moduleState);
}
