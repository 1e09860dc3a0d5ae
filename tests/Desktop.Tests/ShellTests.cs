/*
 * Exercises the desktop shell on the headless Avalonia platform, with services resolved from the
 * container that TestApp builds for each test. One test walks the main view service from a fake
 * module to the settings page and back. Others cover the theme setting and the tray menu with its
 * tooltip, which tracks the most serious module state. Another starts a second shell process and
 * checks that its URI reaches the running instance. PopupManagerTests then checks that a modal
 * refused by the open one is queued, while a child the parent accepts is stacked on it.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using ModuleApi;
using SharedLogging;
using SSLVPNClientFrontend.Services.SingleInstance;
using SSLVPNClientFrontend.Services.SystemTray;
using SSLVPNClientFrontend.Services.ViewManagement;
using SSLVPNClientFrontend.ViewModels;
using SSLVPNClientFrontend.Views;

namespace Desktop.Tests;

public class ShellTests
{
    [AvaloniaFact]
    public async Task TheMainWindowShowsTheModuleBarTheModuleViewAndTheSettingsPage()
    {
        var module = new FakeModule("ssl-vpn");
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        // Initializing with one module creates and shows the main window on the given lifetime.
        await TestApp.Services.GetRequiredService<IMainViewService>().Initialize(lifetime, [module]);

        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        Assert.True(window.IsVisible);
        // The module bar is the only ListBox in the window and lists one view model per module.
        var bar = window.GetVisualDescendants().OfType<ListBox>().Single();
        Assert.Equal("ssl-vpn", Assert.IsType<ModuleViewModel>(Assert.Single(bar.Items)).ModuleKey);
        var viewModel = (MainWindowViewModel)window.DataContext!;
        Assert.Same(module.ViewModel, viewModel.CurrentModuleView);

        // A ReactiveUI command's Execute observable does nothing until it is subscribed.
        viewModel.OpenSettingsCommand.Execute().Subscribe();
        // The layout pass brings the new page into the visual tree before it is searched.
        window.UpdateLayout();
        Assert.IsType<ParametersPageViewModel>(viewModel.CurrentModuleView);
        Assert.Single(window.GetVisualDescendants().OfType<ParametersPageView>());

        TestApp.Services.GetRequiredService<IMainViewService>().ChangeModuleView(module);
        // Running the queued UI-thread work applies the view change before the checks.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.False(viewModel.IsSettingsOpen);
        Assert.Same(module.ViewModel, viewModel.CurrentModuleView);
    }

    [AvaloniaFact]
    public void TheThemeSettingChangesTheApplicationTheme()
    {
        var parameters = TestApp.Services.GetRequiredService<ParametersPageViewModel>();
        parameters.SelectedTheme = ThemeVariant.Dark;
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        parameters.SelectedTheme = ThemeVariant.Light;
        Assert.Equal(ThemeVariant.Light, Application.Current.ActualThemeVariant);
    }

    [AvaloniaFact]
    public async Task TheTrayMenuHoldsTheModulesOpenAndExitAndShowsTheMostSeriousState()
    {
        var tray = TestApp.Services.GetRequiredService<ISystemTrayService>();
        tray.Initialize();
        await tray.AddModuleToTrayIcon(new FakeModule("ssl-vpn"));
        var icon = TrayIcon.GetIcons(Application.Current!)!.Single();
        // Separators are not NativeMenuItem instances, so they show as "-" here.
        Assert.Equal(["ssl-vpn", "-", "Open", "Exit"],
            icon.Menu!.Items.Select(i => (i as NativeMenuItem)?.Header ?? "-"));

        await tray.UpdateSystrayGlobalState("ssl-vpn", EModuleState.UpAndRunning);
        // The tooltip shows the most serious state over all modules: Error outranks UpAndRunning,
        // and once "other" goes Idle, UpAndRunning outranks Idle.
        await tray.UpdateSystrayGlobalState("other", EModuleState.Error);
        Assert.EndsWith("(Error)", icon.ToolTipText);
        await tray.UpdateSystrayGlobalState("other", EModuleState.Idle);
        Assert.EndsWith("(UpAndRunning)", icon.ToolTipText);

        await tray.RemoveModuleFromTrayIcon("ssl-vpn");
        // Removing the module leaves the separator, Open and Exit.
        Assert.Equal(3, icon.Menu.Items.Count);
    }

    [AvaloniaFact]
    public async Task ASecondStartHandsItsUriToTheRunningInstance()
    {
        using var first = new SingleInstanceHandler([], new LogManager().GetLogger("test"));
        // The first instance must hold the lock and listen before the second one starts.
        first.TryLock();
        first.StartListening();
        var received = new TaskCompletionSource<Uri>();
        // TrySetResult keeps only the first URI, so a repeated delivery cannot throw.
        first.UriInvocation += (_, uri) => received.TrySetResult(uri);

        // The shell's build is found from the tests' own output folder: five levels up, then the
        // same build configuration folder and target framework.
        var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../SSLVPNClientFrontend/bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/SSLVPNClientFrontend.dll"));
        using var second = Process.Start("dotnet", [dll, "velrabex://sslvpn/?user=alice&code=42"]);
        await second.WaitForExitAsync();

        // Exit code 1 shows that the second process handed its URI on and quit instead of
        // starting.
        Assert.Equal(1, second.ExitCode);
        var uri = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("velrabex://sslvpn/?user=alice&code=42", uri.OriginalString);
    }
}

public class PopupManagerTests
{
    /// <summary>
    /// Light-dismissable, and its predicate accepts or refuses every child according to the
    /// constructor flag.
    /// </summary>
    private sealed class Modal(bool allowsChildren) : IModalContract
    {
        public bool IsLightDismiss => true;
        public Func<IModalContract, bool>? AllowedChildrenModalPredicate { get; set; } = _ => allowsChildren;
    }

    /// <summary>
    /// Not light-dismissable and accepts any child, so only Remove closes it.
    /// </summary>
    private sealed class OtherModal : IModalContract
    {
        public bool IsLightDismiss => false;
        public Func<IModalContract, bool>? AllowedChildrenModalPredicate { get; set; } = _ => true;
    }

    [AvaloniaFact]
    public void ARefusedModalWaitsUntilTheCurrentOneIsClosedAndAChildStacksOnItsParent()
    {
        var manager = new PopupManager(new LogManager());
        manager.Map(typeof(Modal), () => new UserControl { Content = new TextBox() }, "ModalView");
        manager.Map(typeof(OtherModal), () => new UserControl { Content = new TextBox() }, "OtherView");
        var container = new PopupContainerViewModel(manager);

        manager.Show(new Modal(allowsChildren: false));
        var other = new OtherModal();
        // The open Modal refuses children, so this one is queued rather than shown.
        manager.Show(other);
        Assert.True(container.HasPendingModals);
        Assert.IsType<Modal>(container.Content!.DataContext);

        // Dismiss closes the light-dismissable Modal and brings up the queued one.
        container.Dismiss();
        Assert.Same(other, container.Content!.DataContext);
        Assert.False(container.HasPendingModals);
        // OtherModal is not light-dismissable, so a second Dismiss leaves it open.
        container.Dismiss();
        Assert.Same(other, container.Content!.DataContext);

        var parent = new Modal(allowsChildren: true);
        manager.Remove();
        Assert.False(container.IsVisible);
        manager.Show(parent);
        // This parent accepts children, so the new modal stacks on it, and Remove goes back to the
        // parent.
        manager.Show(new OtherModal());
        Assert.IsType<OtherModal>(container.Content!.DataContext);
        manager.Remove();
        Assert.Same(parent, container.Content!.DataContext);
    }
}
