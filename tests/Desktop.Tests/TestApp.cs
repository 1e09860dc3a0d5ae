using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Microsoft.Extensions.DependencyInjection;
using ModuleApi;
using SSLVPNClientFrontend;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Desktop.Tests.TestApp))]

namespace Desktop.Tests;

/// <summary>
/// The shell's own App, built from its Bootstrapper, on the headless platform; each test gets a
/// new application and so a new container.
/// </summary>
public static class TestApp
{
    internal static ServiceProvider Services { get; private set; } = null!;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure(() => (Services = Bootstrapper.RegisterServices([])).GetRequiredService<App>())
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI();
}

/// <summary>A module as the loader hands it to the shell.</summary>
internal sealed class FakeModule(string key) : IModuleApi
{
    public string Name => key;
    public string ModuleKey => key;
    public string Version => "1.0.0";
    public Control? Icon { get; set; } = new TextBlock { Text = key };
    public object? ViewModel { get; } = new TextBlock { Text = key + " view" };
    public NativeMenuItem? RootMenuItem { get; } = new(key);
    public object? MenuFlyoutContent => null;
    public Task InitializeModule() => Task.CompletedTask;
    public Task Unload() => Task.CompletedTask;
    public Task<bool> HandleCustomUriInvocation(Uri customUri) => Task.FromResult(false);
}
