/*
 * Defines the application lifecycle contract: it is initialized with the desktop lifetime and the
 * module loader and watcher, can show the main window or exit, and reports property changes.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using SSLVPNClientFrontend.Modules;

namespace SSLVPNClientFrontend.Services.AgentState;

internal interface IApplicationStateHandler : INotifyPropertyChanged
{
    void Initialize(IClassicDesktopStyleApplicationLifetime desktopAppLifetime, IModulesLoader modulesLoader, IModulesWatcher modulesWatcher);
    
    Task ExitApp();
    
    Task ShowMainWindow();
    
    bool IsExiting { get; }
}
