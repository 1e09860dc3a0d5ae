using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using SSLVPNClientFrontend;
using SSLVPNClientFrontend.Modules;
using SSLVPNCommon.ApiServices.AddressBook;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Service.Tests.ShellTestApp))]

namespace Service.Tests;

/// <summary>The desktop shell's own App, from its Bootstrapper, on the headless platform.</summary>
public static class ShellTestApp
{
    internal static ServiceProvider Shell { get; private set; } = null!;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure(() => (Shell = Bootstrapper.RegisterServices([])).GetRequiredService<App>())
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI();
}

/// <summary>The "ssl-vpn" module, loaded by the shell's loader from the folder the build lays out.</summary>
[Collection(nameof(RunningService))]
public class ModuleTests(RunningService service)
{
    private static async Task Until(Func<bool> condition, int seconds = 20)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
        {
            Dispatcher.UIThread.RunJobs();
            Assert.True(DateTime.UtcNow < deadline, "timed out");
        }
    }

    [AvaloniaFact]
    public async Task TheAddressBookPageListsSearchesAndSortsEntriesAndTheErrorPageShowsWhileTheServiceIsDown()
    {
        AddressBookTests.ResetBook();
        var api = new AddressBookApiService(service.Client);
        await api.AddAddressBookEntry(AddressBookTests.Gateway("office"), null);
        var home = AddressBookTests.Gateway("home");
        home.IsFavorite = true;
        await api.AddAddressBookEntry(home, null);
        await api.AddAddressBookEntry(AddressBookTests.Gateway("lab"), null);

        var built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../009_SSLVPNClientFrontend/bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/Modules/ssl-vpn"));
        foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(AppContext.BaseDirectory, "Modules/ssl-vpn", Path.GetRelativePath(built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        var loader = ShellTestApp.Shell.GetRequiredService<IModulesLoader>();
        loader.LoadModules(["ssl-vpn"]);
        var module = loader.GetModuleByKey("ssl-vpn");
        await module.InitializeModule();

        var window = new Window();
        window.Show();
        string?[] Names()
        {
            window.Content = module.ViewModel;
            window.UpdateLayout();
            return window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.Name == "PART_Name").Select(t => t.Text).ToArray();
        }
        await Until(() => Names() is ["home", "office", "lab"]);

        window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "PART_SearchBox").Text = "O";
        await Until(() => Names() is ["home", "office"]);

        service.Stop();
        try
        {
            await Until(() => Names().Length == 0 && window.GetVisualDescendants().Any(v => v.GetType().Name == "SslVpnErrorView"));
        }
        finally
        {
            service.Start();
        }
        await Until(() => Names() is ["home", "office"]);
        await loader.UnloadModules();
    }
}
