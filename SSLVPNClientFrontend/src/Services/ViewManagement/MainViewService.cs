/*
 * Drives the main window from MainWindowViewModel. The constructor subscribes so that any change
 * of SelectedModule or IsSettingsOpen recomputes CurrentModuleView, and sync-status messages fill
 * the footer. Initialize creates the window; before that, ShowMainWindow and HideMainWindow have
 * nothing to act on. Window calls go through the UI dispatcher.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ModuleApi;
using ModuleApi.Messaging;
using ModuleApi.Messaging.Messages;
using ReactiveUI;
using SSLVPNClientFrontend.Lang;
using SSLVPNClientFrontend.ViewModels;
using SSLVPNClientFrontend.Views;

namespace SSLVPNClientFrontend.Services.ViewManagement;

/// <summary>
/// Owns the main window: shows the selected module's view model, or the general settings page
/// while the settings toggle is on, and keeps the window hidden until asked when started with
/// "--minimized".
/// </summary>
internal sealed class MainViewService : IMainViewService
{
    private readonly MainWindowViewModel _mainViewModel;
    private readonly ParametersPageViewModel _parametersPageViewModel;
    private readonly IServiceProvider _serviceProvider;
    private readonly TimeSpanHelpers _timeSpanHelpers;
    private readonly bool _startMinimized;
    private MainWindow? _mainWindow;

    public MainViewService(MainWindowViewModel mainViewModel, ParametersPageViewModel parametersPageViewModel,
        IServiceProvider serviceProvider, IMessageSubscriber messageSubscriber, TimeSpanHelpers timeSpanHelpers,
        string[] startupArguments)
    {
        _mainViewModel = mainViewModel;
        _parametersPageViewModel = parametersPageViewModel;
        _serviceProvider = serviceProvider;
        _timeSpanHelpers = timeSpanHelpers;
        // Exact, case-sensitive match of the whole argument.
        _startMinimized = startupArguments.Contains("--minimized");

        // WhenAnyValue also emits the current values on subscription, so CurrentModuleView is set
        // at once.
        _mainViewModel.WhenAnyValue(x => x.SelectedModule, x => x.IsSettingsOpen)
            .Subscribe(_ => UpdateCurrentView());
        messageSubscriber.Subscribe<MumSyncStatusMessage>(OnMumSyncStatus);
    }

    public Task Initialize(IClassicDesktopStyleApplicationLifetime desktopAppLifetime, IReadOnlyCollection<IModuleApi> loadedModules)
    {
        // The tray keeps the app alive once the window is closed (hidden).
        desktopAppLifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        foreach (var module in loadedModules)
        {
            _mainViewModel.Modules.Add(new ModuleViewModel(module));
        }
        // With no loaded module this is null, and the content stays empty unless the settings page
        // is open.
        _mainViewModel.SelectedModule = _mainViewModel.Modules.FirstOrDefault();

        _mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
        _mainWindow.PopupHost.DataContext = _serviceProvider.GetRequiredService<PopupContainerViewModel>();
        // The window becomes the lifetime's main window even when it stays hidden.
        desktopAppLifetime.MainWindow = _mainWindow;

        // When started minimized the window is created but not shown; the tray or a second start
        // can show it later.
        return _startMinimized ? Task.CompletedTask : ShowMainWindow();
    }

    public async Task ShowMainWindow()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _mainWindow?.Show();
            // Activate after Show brings an already visible window to the front.
            _mainWindow?.Activate();
        });
    }

    public async Task HideMainWindow()
    {
        await Dispatcher.UIThread.InvokeAsync(() => _mainWindow?.Hide());
    }

    public void ChangeModuleView(IModuleApi newModule)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Settings are closed first because they take precedence over any selected module.
            _mainViewModel.IsSettingsOpen = false;
            // A module that is not in the list leaves SelectedModule null, so the view clears.
            _mainViewModel.SelectedModule = _mainViewModel.Modules.FirstOrDefault(m => m.Module == newModule);
            UpdateCurrentView();
        });
    }

    private void UpdateCurrentView()
    {
        // While settings are open, the settings page is shown whatever the selected module is.
        _mainViewModel.CurrentModuleView = _mainViewModel.IsSettingsOpen
            ? _parametersPageViewModel
            : _mainViewModel.SelectedModule?.Module.ViewModel;
    }

    private void OnMumSyncStatus(MumSyncStatusMessage message)
    {
        _mainViewModel.IsMumSyncStatusVisible = true;
        _mainViewModel.MumSyncStatus.Status = message.IsSuccess ? EMumSyncStatus.SyncSuccess : EMumSyncStatus.SyncError;
        // With a last update 5 min 30 s ago, TimeSpanHelpers truncates to "5 min", giving the
        // label followed by ": 5 min".
        _mainViewModel.MumSyncStatus.Text = TranslationsStatic.MainWindows_Footer_Label_LastSync + ": "
            + _timeSpanHelpers.ToElapsedText(message.LastUpdate, DateTimeOffset.Now);
    }
}
