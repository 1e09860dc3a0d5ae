/*
 * Keeps the tray icon and its menu in step with the loaded modules. Initialize builds the fixed
 * tail (separator, Open, Exit) and attaches the menu to the icon. Each module item is inserted at
 * index 0, so a module added later sits above the earlier ones. Every menu and tooltip change goes
 * through OnUiThread, whose task completes once the change has run on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using ModuleApi;
using SSLVPNClientFrontend.Lang;
using SSLVPNClientFrontend.Services.AgentState;
using SSLVPNClientFrontend.Services.Misc;

namespace SSLVPNClientFrontend.Services.SystemTray;

/// <summary>
/// The tray menu: each module's root menu item in load order, then Open and Exit. The tooltip
/// says "loading" until the first state arrives, then gives the global state of the modules.
/// </summary>
internal sealed class SystemTrayService(TrayIconFindHandler trayIconFinder, ITranslations translations,
    IApplicationStateHandler applicationStateHandler, IModulesStatesHandler modulesStatesHandler) : ISystemTrayService
{
    private readonly NativeMenu _menu = [];
    private readonly Dictionary<string, NativeMenuItem> _moduleItems = [];
    private TrayIcon? _trayIcon;

    public void Initialize()
    {
        var open = new NativeMenuItem(translations.Open);
        // Event handlers cannot await, so the returned task is discarded.
        open.Click += (_, _) => _ = applicationStateHandler.ShowMainWindow();
        var exit = new NativeMenuItem(translations.Exit);
        exit.Click += (_, _) => _ = applicationStateHandler.ExitApp();
        _menu.Add(new NativeMenuItemSeparator());
        _menu.Add(open);
        _menu.Add(exit);

        // When the finder returns null, the menu is still built but never shown, and later tooltip
        // updates are skipped.
        _trayIcon = trayIconFinder();
        if (_trayIcon is not null)
        {
            _trayIcon.Menu = _menu;
            _trayIcon.ToolTipText = translations.Systray_Tooltip_Title_Loading;
            _trayIcon.Clicked += (_, _) => _ = applicationStateHandler.ShowMainWindow();
        }
    }

    public Task AddModuleToTrayIcon(IModuleApi module) => OnUiThread(() =>
    {
        if (module.RootMenuItem is { } item)
        {
            // Removal looks the item up by this key. A module without a root menu item is never
            // stored, so removing it does nothing.
            _moduleItems[module.ModuleKey] = item;
            _menu.Items.Insert(0, item);
        }
    });

    public Task RemoveModuleFromTrayIcon(string moduleName) => OnUiThread(() =>
    {
        if (_moduleItems.Remove(moduleName, out var item))
        {
            _menu.Items.Remove(item);
        }
    });

    public Task UpdateSystrayGlobalState(string moduleKey, EModuleState moduleState) => OnUiThread(() =>
    {
        // Aggregation runs even without an icon, so the shared state stays current; with A at
        // Warning and B at UpAndRunning it returns Warning.
        var globalState = modulesStatesHandler.AggregateModulesStatesToGlobalAgentState(moduleKey, moduleState);
        if (_trayIcon is not null)
        {
            // For an application named App this gives "App (Warning)".
            _trayIcon.ToolTipText = $"{Avalonia.Application.Current?.Name} ({globalState})";
        }
    });

    private static Task OnUiThread(Action action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();
}
