/*
 * Holds the main window's bindable state: the module list and selection, the view being shown, the
 * settings flag and the status bar fields. Every settable property goes through
 * RaiseAndSetIfChanged, so bindings hear only real changes. Nothing in this class ties
 * SelectedModule to CurrentModuleView; each is set on its own.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using ReactiveUI;
using SharedUi;

namespace SSLVPNClientFrontend.ViewModels;

/// <summary>
/// The main window: the module bar, the current module's view, the settings toggle and the status
/// bar. MainViewService decides what CurrentModuleView shows.
/// </summary>
internal sealed class MainWindowViewModel : ViewModelBase
{
    private ModuleViewModel? _selectedModule;
    private object? _currentModuleView;
    private bool _isSettingsOpen;
    private bool _isMumSyncStatusVisible;
    private bool _isStatusTextVisible;
    private string? _statusText;

    public MainWindowViewModel()
    {
        // The command only opens settings; nothing here sets IsSettingsOpen back to false.
        OpenSettingsCommand = ReactiveCommand.Create(() => { IsSettingsOpen = true; });
    }

    public string Title => "Velrabex SSL VPN Client";

    /// <summary>
    /// Get-only, so bindings keep one collection instance; change its contents with Add or Remove,
    /// which raise change events.
    /// </summary>
    public ObservableCollection<ModuleViewModel> Modules { get; } = [];

    public ModuleViewModel? SelectedModule
    {
        get => _selectedModule;
        set => this.RaiseAndSetIfChanged(ref _selectedModule, value);
    }

    public object? CurrentModuleView
    {
        get => _currentModuleView;
        set => this.RaiseAndSetIfChanged(ref _currentModuleView, value);
    }

    public ReactiveCommand<Unit, Unit> OpenSettingsCommand { get; }

    public bool IsSettingsOpen
    {
        get => _isSettingsOpen;
        set => this.RaiseAndSetIfChanged(ref _isSettingsOpen, value);
    }

    /// <summary>
    /// Created once and never replaced; whether it shows is governed separately by
    /// IsMumSyncStatusVisible.
    /// </summary>
    public MumSyncStatusViewModel MumSyncStatus { get; } = new();

    public bool IsMumSyncStatusVisible
    {
        get => _isMumSyncStatusVisible;
        set => this.RaiseAndSetIfChanged(ref _isMumSyncStatusVisible, value);
    }

    public bool IsStatusTextVisible
    {
        get => _isStatusTextVisible;
        set => this.RaiseAndSetIfChanged(ref _isStatusTextVisible, value);
    }

    public string? StatusText
    {
        get => _statusText;
        set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }
}
