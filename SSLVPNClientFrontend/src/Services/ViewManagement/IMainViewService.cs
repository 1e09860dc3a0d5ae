/*
 * Controls the main window: it is initialized asynchronously with the desktop lifetime and the
 * loaded modules, can be shown or hidden, and can switch to a given module's view.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using ModuleApi;

namespace SSLVPNClientFrontend.Services.ViewManagement;

public interface IMainViewService
{
    Task Initialize(IClassicDesktopStyleApplicationLifetime desktopAppLifetime, IReadOnlyCollection<IModuleApi> loadedModules);
    Task ShowMainWindow();
    Task HideMainWindow();
    void ChangeModuleView(IModuleApi newModule);
}
