/*
 * Coordinates leaving the app. Initialize has to supply the lifetime, loader and watcher first;
 * without them ExitApp only sets IsExiting, skipping the module steps and the shutdown.
 * ShowMainWindow only forwards to the main view service.
 */
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI;
using SSLVPNClientFrontend.Modules;
using SSLVPNClientFrontend.Services.ViewManagement;

namespace SSLVPNClientFrontend.Services.AgentState;

/// <summary>
/// Exits the app: stops watching the modules, unloads them, then shuts the lifetime down.
/// </summary>
internal sealed class ApplicationStateHandler(IMainViewService mainViewService) : ReactiveObject, IApplicationStateHandler
{
    private IClassicDesktopStyleApplicationLifetime? _lifetime;
    private IModulesLoader? _modulesLoader;
    private IModulesWatcher? _modulesWatcher;
    private bool _isExiting;

    public bool IsExiting
    {
        get => _isExiting;
        private set => this.RaiseAndSetIfChanged(ref _isExiting, value);
    }

    public void Initialize(IClassicDesktopStyleApplicationLifetime desktopAppLifetime, IModulesLoader modulesLoader, IModulesWatcher modulesWatcher)
    {
        _lifetime = desktopAppLifetime;
        _modulesLoader = modulesLoader;
        _modulesWatcher = modulesWatcher;
    }

    public async Task ExitApp()
    {
        if (IsExiting)
        {
            return;
        }
        // Set before the first await, so a second Exit, for instance from the tray while modules
        // are still unloading, returns at once instead of unloading twice.
        IsExiting = true;
        if (_modulesLoader is not null)
        {
            _modulesWatcher?.Stop(_modulesLoader.LoadedModules);
            await _modulesLoader.UnloadModules();
        }
        // Runs only after the unload has finished.
        _lifetime?.Shutdown();
    }

    public Task ShowMainWindow() => mainViewService.ShowMainWindow();
}
