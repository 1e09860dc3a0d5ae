/*
 * Drives the shell's "ssl-vpn" module end to end on Avalonia's headless platform, against the
 * running service, the OpenVPN server and the two gateway processes that xUnit hands to the test
 * class. ShellTestApp builds the shell's own App through Bootstrapper and keeps its service
 * provider, so tests resolve the module loader, the popup container and the message subscriber
 * from the same container the module uses. A typical test resets the address book through the
 * service API, loads the module with LoadModule, waits with Until or UntilAsync while running
 * queued UI jobs, drives view models through dynamic and reflected commands, checks the outcome
 * through the service API or the visual tree, and ends with Unload. PickedFile replaces the
 * window's storage provider and the application lifetime, so the module's file pickers return a
 * path the test chooses. State shared across tests lives in statics: the provider, the copy flag
 * and the picked path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using System.Reactive.Linq;
using SSLVPNClientFrontend;
using SSLVPNClientFrontend.Modules;
using SSLVPNCommon.ApiServices.AddressBook;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Service.Tests.ShellTestApp))]

namespace Service.Tests;

/// <summary>The desktop shell's own App, from its Bootstrapper, on the headless platform.</summary>
public static class ShellTestApp
{
    /// <summary>
    /// Assigned inside the factory passed to AppBuilder.Configure, so it stays null until Avalonia
    /// builds the App; the App is itself resolved from this provider, which makes the shell and the
    /// tests share one container.
    /// </summary>
    internal static ServiceProvider Shell { get; private set; } = null!;

    /// <summary>
    /// The assembly attribute above points the headless xUnit integration at this class, which
    /// calls this method to build the application that every AvaloniaFact runs on. RegisterServices
    /// gets an empty argument list, ReactiveUI is enabled and the headless options are the
    /// defaults.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure(() => (Shell = Bootstrapper.RegisterServices([])).GetRequiredService<App>())
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI();
}

/// <summary>The "ssl-vpn" module, loaded by the shell's loader from the folder the build lays out.</summary>
[Collection(nameof(RunningService))]
public class ModuleTests(RunningService service, OpenvpnServer server, Gateways gateways)
{
    /// <summary>
    /// Polls a synchronous condition every 100 ms, running the UI dispatcher's queued jobs between
    /// checks; the tests run on the headless UI thread, so bindings, commands and posted callbacks
    /// only advance inside RunJobs. With the default 20 seconds that is about 200 checks. A
    /// condition true at the first check returns at once, without running any job.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 20)
    {
        // The delay sits in the loop's increment, so each round is: check, run jobs, test the
        // deadline, wait 100 ms, check again.
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
        {
            Dispatcher.UIThread.RunJobs();
            // The deadline is only tested after a failed check and after the jobs ran, so the
            // failure is an assertion with the message "timed out" rather than an endless wait.
            Assert.True(DateTime.UtcNow < deadline, "timed out");
        }
    }

    /// <summary>
    /// Same loop for conditions that must await, such as a status call to the service through
    /// TunnelState; the dispatcher still runs its jobs between checks.
    /// </summary>
    private static async Task UntilAsync(Func<Task<bool>> condition, int seconds = 20)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !await condition(); await Task.Delay(100))
        {
            Dispatcher.UIThread.RunJobs();
            Assert.True(DateTime.UtcNow < deadline, "timed out");
        }
    }

    /// <summary>
    /// Static, so it holds across every test in this process; after the first LoadModule the copy
    /// is skipped and later loads reuse the files already laid out.
    /// </summary>
    private static bool _laidOut;

    /// <summary>Loads and starts the module as the shell does, from the folder its build lays out.</summary>
    private static async Task<(IModulesLoader, ModuleApi.IModuleApi, Window)> LoadModule()
    {
        // With the tests built to bin/Debug/net10.0, Parent.Name yields "Debug", and five levels
        // up from net10.0 leads above the tests folder, so this resolves to
        // SSLVPNClientFrontend/bin/Debug/net10.0/Modules/ssl-vpn in the same configuration as the
        // tests.
        var built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../SSLVPNClientFrontend/bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/Modules/ssl-vpn"));
        // Once per run: the files of a loaded module stay in use.
        foreach (var file in _laidOut ? [] : Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path relative to the built folder, so subfolders come out with the
            // same layout under Modules/ssl-vpn beside the test binaries.
            var target = Path.Combine(AppContext.BaseDirectory, "Modules/ssl-vpn", Path.GetRelativePath(built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Overwrite is on, so files left by an earlier run are replaced instead of making the
            // copy throw.
            File.Copy(file, target, true);
        }
        // Set even when the built folder held nothing, so the copy is attempted at most once.
        _laidOut = true;
        var loader = ShellTestApp.Shell.GetRequiredService<IModulesLoader>();
        // The loader is the shell's own singleton; it loads by the key "ssl-vpn" and the module is
        // initialized before any test reads its view model or menus.
        loader.LoadModules(["ssl-vpn"]);
        var module = loader.GetModuleByKey("ssl-vpn");
        await module.InitializeModule();
        // A new shown window per load: EntryNames renders the module's view model into it, and
        // LoadForConnecting and the picker tests make it the application's main window.
        var window = new Window();
        window.Show();
        return (loader, module, window);
    }

    /// <summary>
    /// Unloads the module as the shell does at exit. The module's connection keeps polling the
    /// service until its finalizer runs, which its own timers prevent; this process lives on, so
    /// they are stopped here and do not act on the other tests' tunnels.
    /// </summary>
    private static async Task Unload(IModulesLoader loader, ModuleApi.IModuleApi module)
    {
        // Unloading comes first; then the module's private _connection field and that object's two
        // timer fields are read by reflection and each System.Threading.Timer is disposed. The
        // casts and the null-forgiving reads throw if those fields are renamed or change type,
        // which turns such a change into a failing Unload in every test.
        await loader.UnloadModules();
        const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        var connection = module.GetType().GetField("_connection", Private)!.GetValue(module)!;
        foreach (var timer in new[] { "_connectionStatusTimer", "_connectingStatusTimer" })
            ((Timer)connection.GetType().GetField(timer, Private)!.GetValue(connection)!).Dispose();
    }

    /// <summary>
    /// Puts the view model into the window so its data template builds the page, forces a layout
    /// pass, then collects the Text of every TextBlock named PART_Name in visual order. Tests match
    /// the result with list patterns such as ["office", "home"], which demand exact count and
    /// order; a page without cards, such as the error view, gives an empty array.
    /// </summary>
    private static string?[] EntryNames(Window window, ModuleApi.IModuleApi module)
    {
        window.Content = module.ViewModel;
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.Name == "PART_Name").Select(t => t.Text).ToArray();
    }

    /// <summary>
    /// Creates an entry through the module's create modal, checks the form's name and port
    /// validation messages, and expects the saved entry in the list.
    /// </summary>
    [AvaloniaFact]
    public async Task AnEntryAddedThroughTheEditorIsSavedAndListedAndInvalidInputBlocksSaving()
    {
        // The module takes its texts from the UI culture.
        System.Globalization.CultureInfo.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("en");
        // The existing entry is added through the API before the module loads, so the first list
        // the module shows comes from the service.
        AddressBookTests.ResetBook();
        await new AddressBookApiService(service.Client).AddAddressBookEntry(AddressBookTests.Gateway("office"), null);
        var (loader, module, window) = await LoadModule();
        await Until(() => EntryNames(window, module) is ["office"]);
        // The container whose Content holds the modal view currently shown; its DataContext is the
        // modal's view model, and a null Content means no modal is open.
        var popups = ShellTestApp.Shell.GetRequiredService<SSLVPNClientFrontend.Services.ViewManagement.PopupContainerViewModel>();

        ((System.Windows.Input.ICommand)((dynamic)module.ViewModel!).OpenCreateEntryModalCommand).Execute(null);
        // Modals are identified by their view type's name.
        Assert.Equal("CreateEntryModal", popups.Content?.GetType().Name);
        dynamic editor = popups.Content!.DataContext!;
        var save = (System.Windows.Input.ICommand)editor.SaveEntryCommand;
        dynamic form = editor.FormEntry;
        form.Name = "office";
        form.Address = "127.0.0.1";
        form.Port = "8443";
        form.User = "alice";
        form.Password = "secret";
        // "office" already exists in the book, so the form stays invalid even though every field
        // is filled, and the Name property carries exactly one error text.
        Assert.False((bool)form.IsBusinessFormValid);
        string[] Errors(string property) =>
            ((System.ComponentModel.INotifyDataErrorInfo)form).GetErrors(property).Cast<string>().ToArray();
        Assert.Equal(["Name already exists. Please enter another name."], Errors("Name"));
        // 70000 lies outside the 0 to 65535 port range, so after renaming the only remaining error
        // is on Port.
        form.Name = "lab";
        form.Port = "70000";
        Assert.False((bool)form.IsBusinessFormValid);
        Assert.Equal(["Enter a valid port number."], Errors("Port"));
        form.Port = "8443";
        // Unique name and port 8443 make the form valid again.
        Assert.True((bool)form.IsBusinessFormValid);

        // CanExecute can follow the form's validity only after queued UI jobs run, so it is polled
        // rather than read once.
        await Until(() => save.CanExecute(null));
        save.Execute(null);
        // The new entry shows after the existing one and the modal has closed.
        await Until(() => popups.Content is null && EntryNames(window, module) is ["office", "lab"]);
        await Unload(loader, module);
    }

    /// <summary>
    /// Finds a card's view model by Name among FilteredEntries, the list the page binds; First
    /// throws when no card has that name.
    /// </summary>
    private static dynamic Card(ModuleApi.IModuleApi module, string name) =>
        ((IEnumerable<object>)((dynamic)module.ViewModel!).FilteredEntries).Cast<dynamic>().First(e => e.Name == name);

    /// <summary>
    /// Runs any ICommand reached through dynamic; the cast throws if the value is not a command.
    /// </summary>
    private static void Run(object command, object? parameter = null) => ((System.Windows.Input.ICommand)command).Execute(parameter);

    /// <summary>
    /// Views an entry, edits it while a delete alert for another entry is queued, and confirms the
    /// deletion.
    /// </summary>
    [AvaloniaFact]
    public async Task AnEntryIsViewedEditedAndDeletedAfterTheConfirmAlert()
    {
        AddressBookTests.ResetBook();
        var api = new AddressBookApiService(service.Client);
        await api.AddAddressBookEntry(AddressBookTests.Gateway("office"), null);
        await api.AddAddressBookEntry(AddressBookTests.Gateway("home"), null);
        var (loader, module, window) = await LoadModule();
        await Until(() => EntryNames(window, module) is ["office", "home"]);
        var popups = ShellTestApp.Shell.GetRequiredService<SSLVPNClientFrontend.Services.ViewManagement.PopupContainerViewModel>();

        // Card commands take their own card as the parameter, as the card's buttons pass it.
        Run(Card(module, "office").SeeMoreCommand, Card(module, "office"));
        Assert.Equal("ViewBrivavikEntryModal", popups.Content?.GetType().Name);
        // Fields of the form are strings in the view model, even where the saved entry holds a
        // number.
        Assert.Equal("8443", (string)((dynamic)popups.Content!.DataContext!).FormEntry.Port);
        // Cancelling closes the view modal before the edit modal is opened.
        Run(((dynamic)popups.Content!.DataContext!).CancelEntryEditionCommand);

        Run(Card(module, "office").EditEntryCommand, Card(module, "office"));
        Assert.Equal("EditBrivavikEntryModal", popups.Content?.GetType().Name);
        dynamic editor = popups.Content!.DataContext!;
        editor.FormEntry.Name = "branch";
        editor.FormEntry.Port = "9443";
        await Until(() => ((System.Windows.Input.ICommand)editor.SaveEntryCommand).CanExecute(null));
        // The delete alert asked for meanwhile waits behind the editor, and shows once it is saved.
        Run(Card(module, "home").DeleteEntryCommand, Card(module, "home"));
        Run(editor.SaveEntryCommand);
        // Waits for both the queued alert and the renamed entry, which keeps its position before
        // "home".
        await Until(() => popups.Content?.GetType().Name == "AlertModal" && EntryNames(window, module) is ["branch", "home"]);
        // Checks the saved entry through the API: the string "9443" typed in the form reached the
        // service as the numeric Port.
        Assert.Contains((await api.GetAddressBook(null))!.Entries, e => e.Name == "branch" && ((SSLVPNCommon.Models.AddressBook.BrivavikEntry)e).Port == 9443);

        // Confirming the alert deletes "home", leaving only the renamed entry.
        Run(((dynamic)popups.Content!.DataContext!).ConfirmCommand);
        await Until(() => popups.Content is null && EntryNames(window, module) is ["branch"]);
        await Unload(loader, module);
    }

    /// <summary>
    /// Both editors, gateway and OpenVPN, are driven through their controls: a typed password is
    /// stored when the box is ticked, and unticking erases the stored one.
    /// </summary>
    [AvaloniaFact]
    public async Task TheEditorsStoreATypedPasswordWhenChosenAndEraseTheSavedOneWhenUnticked()
    {
        AddressBookTests.ResetBook();
        var api = new AddressBookApiService(service.Client);
        var gateway = AddressBookTests.Gateway("hq");
        // Both entries start without a stored password, so the first edits are the ones that store
        // them.
        gateway.Password = null;
        await api.AddAddressBookEntry(gateway, null);
        var openVpn = await AddressBookTests.OpenVpn("lab", "remote 127.0.0.1 1194\n");
        openVpn.Password = null;
        await api.AddAddressBookEntry(openVpn, null);
        var (loader, module, window) = await LoadModule();
        await Until(() => EntryNames(window, module) is ["hq", "lab"]);
        var popups = ShellTestApp.Shell.GetRequiredService<SSLVPNClientFrontend.Services.ViewManagement.PopupContainerViewModel>();

        // Through the editor's view, as typed and ticked; returns the info line shown before saving.
        async Task<string?> Edit(string name, string? typed, bool store)
        {
            // Opens the edit modal on the named card, passing the card itself.
            Run(Card(module, name).EditEntryCommand, Card(module, name));
            // The popup container is not displayed by any window here, so the modal view is hosted
            // in its own shown window to build its visual tree and controls.
            var editor = new Window { Content = popups.Content };
            editor.Show();
            // Finds the one visible control of that type and name; IsEffectivelyVisible skips
            // hidden parts with the same name, and Single throws if none or several remain.
            T Part<T>(string part) where T : Control => editor.GetVisualDescendants().OfType<T>().Single(c => c.Name == part && c.IsEffectivelyVisible);
            // The OpenVPN editor names the entry's file beside its file button.
            if (name == "lab")
                Assert.Contains(Path.GetFileName(openVpn.OvpnFilePath), editor.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));
            if (typed != null)
                Part<TextBox>(name == "hq" ? "PART_Password" : "PART_PasswordOvpn").Text = typed;
            Part<CheckBox>("PART_StorePassword").IsChecked = store;
            // A layout pass lets the info line react to the typed text and the tick before it is
            // read.
            editor.UpdateLayout();
            // The text of the one visible TextBlock inside a PasswordHandlerInfoView, or null when
            // none is visible.
            var info = editor.GetVisualDescendants().OfType<TextBlock>().SingleOrDefault(t => t.IsEffectivelyVisible && t.GetVisualAncestors().Any(a => a.GetType().Name == "PasswordHandlerInfoView"))?.Text;
            dynamic viewModel = popups.Content!.DataContext!;
            await Until(() => ((System.Windows.Input.ICommand)viewModel.SaveEntryCommand).CanExecute(null));
            Run(viewModel.SaveEntryCommand);
            // The modal closes once the entry is saved; the hosting window is then closed and the
            // info text returned.
            await Until(() => popups.Content is null);
            editor.Close();
            return info;
        }

        // Reads the saved password through the API, casting the entry to the credentials interface
        // shared by both entry kinds.
        async Task<string?> SavedPassword(string name) =>
            ((SSLVPNCommon.Models.AddressBook.Interfaces.IAddressBookEntryWithCredentials)(await api.GetAddressBook(null))!.Entries.Single(e => e.Name == name)).Password;

        // Storing a newly typed password shows no info line.
        Assert.Null(await Edit("hq", "secret", store: true));
        Assert.Equal("secret", await SavedPassword("hq"));
        await Edit("lab", "secret", store: true);
        Assert.Equal("secret", await SavedPassword("lab"));
        // Unticking without typing shows an info line mentioning deletion, and the stored password
        // becomes null.
        Assert.Contains("deleted", await Edit("hq", null, store: false));
        Assert.Null(await SavedPassword("hq"));
        await Unload(loader, module);
    }

    /// <summary>
    /// Protects the book with a password, restarts the module, unlocks with that password, changes
    /// it, then removes the protection.
    /// </summary>
    [AvaloniaFact]
    public async Task TheBookIsProtectedThenUnlockedWithItsPasswordAfterARestartAndAWrongOneIsRefused()
    {
        AddressBookTests.ResetBook();
        await new AddressBookApiService(service.Client).AddAddressBookEntry(AddressBookTests.Gateway("office"), null);
        var (loader, module, window) = await LoadModule();
        await Until(() => EntryNames(window, module) is ["office"]);
        var popups = ShellTestApp.Shell.GetRequiredService<SSLVPNClientFrontend.Services.ViewManagement.PopupContainerViewModel>();

        Run(((dynamic)module.ViewModel!).OpenProtectAccessModalCommand);
        Assert.Equal("ProtectAccessModal", popups.Content?.GetType().Name);
        dynamic protect = popups.Content!.DataContext!;
        protect.IsEncryptionActivated = true;
        protect.NewPassword = "pw1";
        // A confirmation that differs from the new password must set ErrorMessage instead of
        // protecting the book.
        protect.NewPasswordConfirmation = "other";
        Run(protect.ProtectCommand);
        await Until(() => protect.ErrorMessage is not null);
        protect.NewPasswordConfirmation = "pw1";
        Run(protect.ProtectCommand);
        // The modal closes and the page reports encryption as active.
        await Until(() => popups.Content is null && (bool)((dynamic)module.ViewModel!).IsEncryptionActivated);
        await Unload(loader, module);

        // Loading again acts as a restart: with the book protected, the module opens the password
        // modal by itself.
        var (loader2, module2, window2) = await LoadModule();
        await Until(() => popups.Content?.GetType().Name == "AskPasswordModal");
        dynamic ask = popups.Content!.DataContext!;
        ask.Password = "wrong";
        Run(ask.ValidateCommand);
        // A wrong password sets an error and leaves the same modal open.
        await Until(() => ask.ErrorMessage is not null);
        Assert.Equal("AskPasswordModal", popups.Content?.GetType().Name);
        ask.Password = "pw1";
        Run(ask.ValidateCommand);
        // The right password closes the modal and the entries become readable.
        await Until(() => popups.Content is null && EntryNames(window2, module2) is ["office"]);

        // First pass changes pw1 to pw2 keeping encryption; second pass moves from pw2 to an empty
        // password with encryption switched off. Each pass first tries the old password "bad" and
        // waits for its error.
        foreach (var (oldPassword, newPassword) in new[] { ("pw1", "pw2"), ("pw2", "") })
        {
            Run(((dynamic)module2.ViewModel!).OpenProtectAccessModalCommand);
            dynamic change = popups.Content!.DataContext!;
            change.OldPassword = "bad";
            Run(change.ProtectCommand);
            await Until(() => change.ErrorMessage is not null);
            change.OldPassword = oldPassword;
            change.IsEncryptionActivated = newPassword != "";
            // The chained assignment sets both the new password and its confirmation to the same
            // value.
            change.NewPassword = change.NewPasswordConfirmation = newPassword;
            Run(change.ProtectCommand);
            await Until(() => popups.Content is null);
        }
        Assert.False((bool)((dynamic)module2.ViewModel!).IsEncryptionActivated);
        // With protection removed the book reads with a null password and still holds its single
        // entry.
        Assert.Single((await new AddressBookApiService(service.Client).GetAddressBook(null))!.Entries);
        await Unload(loader2, module2);
    }

    /// <summary>
    /// Adds an SSO gateway entry and an OpenVPN entry through the create modal, then replaces the
    /// OpenVPN entry's profile through its edit modal.
    /// </summary>
    [AvaloniaFact]
    public async Task GatewaySsoAndOpenVpnEntriesAreAddedThroughTheEditor()
    {
        AddressBookTests.ResetBook();
        var (loader, module, window) = await LoadModule();
        var popups = ShellTestApp.Shell.GetRequiredService<SSLVPNClientFrontend.Services.ViewManagement.PopupContainerViewModel>();

        Run(((dynamic)module.ViewModel!).OpenCreateEntryModalCommand);
        dynamic editor = popups.Content!.DataContext!;
        editor.FormEntry.Name = "sso";
        editor.FormEntry.Address = "127.0.0.1";
        // No port is typed for the SSO entry; the assertion below expects it saved as 443.
        editor.FormEntry.UseSso = true;
        await Until(() => ((System.Windows.Input.ICommand)editor.SaveEntryCommand).CanExecute(null));
        Run(editor.SaveEntryCommand);
        await Until(() => popups.Content is null && EntryNames(window, module) is ["sso"]);

        Run(((dynamic)module.ViewModel!).OpenCreateEntryModalCommand);
        editor = popups.Content!.DataContext!;
        // Switches the create modal from the gateway form to the OpenVPN form.
        editor.IsCreatingBrivavikEntry = false;
        editor.FormEntry.Name = "lab";
        // Makes the picker used by SelectOvpnFileCommand return PickedFile.FilePath, here the
        // OpenVPN server's client profile.
        using var mainWindow = PickedFile.AsMainWindow(window);
        PickedFile.FilePath = server.ClientProfile;
        Run(editor.FormEntry.SelectOvpnFileCommand);
        editor.FormEntry.UserOvpn = OpenvpnServer.User;
        editor.FormEntry.PasswordOvpn = OpenvpnServer.Password;
        await Until(() => ((System.Windows.Input.ICommand)editor.SaveEntryCommand).CanExecute(null));
        Run(editor.SaveEntryCommand);
        await Until(() => popups.Content is null && EntryNames(window, module) is ["sso", "lab"]);

        var entries = (await new AddressBookApiService(service.Client).GetAddressBook(null))!.Entries;
        // Property patterns check both the entry's type and its fields.
        Assert.Contains(entries, e => e is SSLVPNCommon.Models.AddressBook.BrivavikSsoEntry { Name: "sso", Port: 443 });
        Assert.Contains(entries, e => e is SSLVPNCommon.Models.AddressBook.OpenVpnEntry { Name: "lab" });

        // The .ovpn file of the entry is replaced through its editor.
        Run(Card(module, "lab").EditEntryCommand, Card(module, "lab"));
        Assert.Equal("EditOpenVpnEntryModal", popups.Content?.GetType().Name);
        editor = popups.Content!.DataContext!;
        // A fresh temporary file with a different remote becomes the next picked file.
        PickedFile.FilePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "other.ovpn");
        File.WriteAllText(PickedFile.FilePath, "remote 127.0.0.2 1194\n");
        Run(editor.FormEntry.SelectOvpnFileCommand);
        // The form displays only the file name of the picked path.
        Assert.Equal("other.ovpn", (string)editor.FormEntry.OpenVpnFileNameDisplay);
        await Until(() => ((System.Windows.Input.ICommand)editor.SaveEntryCommand).CanExecute(null));
        Run(editor.SaveEntryCommand);
        await Until(() => popups.Content is null);
        var lab = (SSLVPNCommon.Models.AddressBook.OpenVpnEntry)(await new AddressBookApiService(service.Client).GetAddressBook(null))!.Entries.Single(e => e.Name == "lab");
        // The saved entry's profile path must hold the new file's content.
        Assert.Equal("remote 127.0.0.2 1194\n", File.ReadAllText(lab.OvpnFilePath));
        await Unload(loader, module);
    }

    /// <summary>
    /// The shell window's file dialogs, which the headless platform lacks: each open or save
    /// picker returns the file at <see cref="FilePath"/>, as a user picks it.
    /// </summary>
    public class PickedFile : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Static and shared by every proxy instance; each test sets it before the module opens a
        /// picker, and every file handed out reads and writes this one path.
        /// </summary>
        public static string FilePath = "";

        /// <summary>Makes the window the shell's main window, with these dialogs, until disposed.</summary>
        public static IDisposable AsMainWindow(Window window)
        {
            // Both fields are private to Avalonia, so they are written by reflection; the window's
            // storage provider becomes a DispatchProxy for IStorageProvider.
            const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            typeof(TopLevel).GetField("_storageProvider", Private)!.SetValue(window, Create<IStorageProvider, PickedFile>());
            var lifetime = typeof(Application).GetField("_applicationLifetime", Private)!;
            // A desktop lifetime whose MainWindow is this window, so code looking up the main
            // window reaches the window holding the proxy.
            lifetime.SetValue(Application.Current, new Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime { MainWindow = window });
            // Disposing writes null into the lifetime field; the window keeps the proxy provider.
            return System.Reactive.Disposables.Disposable.Create(() => lifetime.SetValue(Application.Current, null));
        }

        /// <summary>
        /// DispatchProxy routes every interface call here by method name. Both pickers return a new
        /// proxy as IStorageFile, whose stream calls open FilePath; OpenWriteAsync uses
        /// File.Create, which truncates an existing file. get_Path is the Path property getter,
        /// giving a Uri built from the absolute FilePath. Dispose does nothing, and any other
        /// member throws NotSupportedException naming it, so an unexpected call fails the test.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Create<IStorageFile, PickedFile>()]),
            "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(Create<IStorageFile, PickedFile>()),
            "OpenReadAsync" => Task.FromResult<Stream>(File.OpenRead(FilePath)),
            "OpenWriteAsync" => Task.FromResult<Stream>(File.Create(FilePath)),
            "get_Path" => new Uri(FilePath),
            "Dispose" => null,
            _ => throw new NotSupportedException(method.Name),
        };
    }

    /// <summary>
    /// Exports the book to a file with a password, imports it back, and checks that two unusable
    /// files show alerts and leave the book unchanged.
    /// </summary>
    [AvaloniaFact]
    public async Task TheBookIsExportedAndImportedBackAndAnUnreadableFileOrDuplicateNamesShowTheFailure()
    {
        AddressBookTests.ResetBook();
        var api = new AddressBookApiService(service.Client);
        await api.AddAddressBookEntry(AddressBookTests.Gateway("office"), null);
        await api.AddAddressBookEntry(AddressBookTests.Gateway("home"), null);
        var (loader, module, window) = await LoadModule();
        await Until(() => EntryNames(window, module) is ["office", "home"]);
        var popups = ShellTestApp.Shell.GetRequiredService<SSLVPNClientFrontend.Services.ViewManagement.PopupContainerViewModel>();
        using var mainWindow = PickedFile.AsMainWindow(window);
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The export writes to this path through the proxy's OpenWriteAsync.
            PickedFile.FilePath = Path.Combine(folder, "AddressBook.book");
            Run(((dynamic)module.ViewModel!).OpenExportFilePickerCommand);
            await Until(() => popups.Content?.GetType().Name == "AskPasswordForImportExportModal");
            ((dynamic)popups.Content!.DataContext!).Password = "file secret";
            Run(((dynamic)popups.Content!.DataContext!).ValidateCommand);
            // Done once the modal closes and the file has content.
            await Until(() => popups.Content is null && new FileInfo(PickedFile.FilePath).Length > 0);

            // Removing "home" makes the import visible: only the file can bring it back.
            await api.DeleteAddressBookEntry((await api.GetAddressBook(null))!.Entries.Single(e => e.Name == "home").Id, null);
            Run(((dynamic)module.ViewModel!).OpenImportFilePickerCommand);
            await Until(() => popups.Content?.GetType().Name == "AskPasswordForImportExportModal");
            ((dynamic)popups.Content!.DataContext!).Password = "file secret";
            Run(((dynamic)popups.Content!.DataContext!).ValidateCommand);
            await Until(() => popups.Content is null);
            // After the import the book reads only with the file's password, in the file's order,
            // and the page shows encryption as active.
            Assert.Equal(["office", "home"], (await api.GetAddressBook("file secret"))!.Entries.Select(e => e.Name));
            Assert.True((bool)((dynamic)module.ViewModel!).IsEncryptionActivated);

            async Task<string> Failure(string path)
            {
                // Each failing import shows an alert; its explanation text is read, then the alert
                // is confirmed to close it.
                PickedFile.FilePath = path;
                Run(((dynamic)module.ViewModel!).OpenImportFilePickerCommand);
                await Until(() => popups.Content?.GetType().Name == "AlertModal");
                string text = ((dynamic)popups.Content!.DataContext!).ExplanationText;
                Run(((dynamic)popups.Content!.DataContext!).ConfirmCommand);
                return text;
            }
            var duplicates = Path.Combine(folder, "duplicates.book");
            // A readable book whose two entries share the name "twice".
            File.WriteAllText(duplicates, """
                {"EncryptedPassword":false,"Entries":[
                  {"Id":0,"Name":"twice","Login":"a","Password":"p","Address":"127.0.0.1","Port":443},
                  {"Id":1,"Name":"twice","Login":"a","Password":"p","Address":"127.0.0.1","Port":443}]}
                """);
            // The duplicate's name appears in the alert's explanation.
            Assert.Contains("twice", await Failure(duplicates));
            // A path the system refuses to read as a file.
            Assert.DoesNotContain("twice", await Failure(Directory.CreateDirectory(Path.Combine(folder, "unreadable.book")).FullName));
            // After both alerts the book still holds the two imported entries under the file
            // password.
            await Until(() => popups.Content is null);
            Assert.Equal(2, (await api.GetAddressBook("file secret"))!.Entries.Length);
        }
        finally
        {
            // Removes the export folder even when an assertion fails; Unload then runs only on
            // success.
            Directory.Delete(folder, true);
        }
        await Unload(loader, module);
    }

    /// <summary>
    /// Adds a gateway entry on the given gateway's loopback port with the shared VPN user and
    /// returns the id the service assigned. A null certHash leaves the entry without a pinned
    /// certificate.
    /// </summary>
    private async Task<int> AddGatewayEntry(Gateways.Gateway gateway, string password, string? certHash, bool favorite = false, bool otp = false)
    {
        var entry = await new AddressBookApiService(service.Client).AddAddressBookEntry(new SSLVPNCommon.Models.AddressBook.BrivavikEntry
        {
            Name = "gateway", Description = "", Address = "127.0.0.1", Port = (ushort)gateway.Port, FallbackAddress = "",
            Login = OpenvpnServer.User, Password = password, CertHash = certHash, IsFavorite = favorite, Otp = otp,
        }, null);
        return entry!.Id;
    }

    /// <summary>
    /// Reads the service's tunnel state; null when the status call returns no answer.
    /// </summary>
    private async Task<SSLVPNCommon.Models.Vpn.OpenvpnState?> TunnelState() =>
        (await new SSLVPNCommon.ApiServices.Vpn.VpnApiService(service.Client).GetStatusAsync(CancellationToken.None))?.OpenvpnState;

    /// <summary>Loads the module with the test window as the shell's main window, on a book with the one entry "gateway".</summary>
    private async Task<(IModulesLoader, ModuleApi.IModuleApi, Window, IDisposable, SSLVPNClientFrontend.Services.ViewManagement.PopupContainerViewModel)> LoadForConnecting()
    {
        // Sets the main window before waiting for the card, since connecting relies on the main
        // window; the caller disposes the returned handle before unloading.
        var (loader, module, window) = await LoadModule();
        var mainWindow = PickedFile.AsMainWindow(window);
        await Until(() => EntryNames(window, module) is ["gateway"]);
        return (loader, module, window, mainWindow, ShellTestApp.Shell.GetRequiredService<SSLVPNClientFrontend.Services.ViewManagement.PopupContainerViewModel>());
    }

    /// <summary>
    /// Connects from the card's button, checks the tunnel, the gateway's script log and the module
    /// state messages the shell receives, then disconnects.
    /// </summary>
    [AvaloniaFact]
    public async Task AGatewayEntryConnectsFromItsCardRunsItsScriptsAndDisconnectsAndTheShellFollowsItsState()
    {
        AddressBookTests.ResetBook();
        await AddGatewayEntry(gateways.Plain, OpenvpnServer.Password, gateways.Plain.CertificateHash);
        // Records every ModuleStateMessage published on the shell's messenger, so states[^1] is
        // the latest state.
        var states = new List<ModuleApi.EModuleState>();
        Action<ModuleApi.Messaging.Messages.ModuleStateMessage> record = m => states.Add(m.ModuleState);
        ShellTestApp.Shell.GetRequiredService<ModuleApi.Messaging.IMessageSubscriber>().Subscribe(record);
        var (loader, module, window, mainWindow, popups) = await LoadForConnecting();

        // The card's button, as a click runs it.
        var connect = window.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible && (b.Content as string) == "Connect");
        // Runs the button's command with its CommandParameter, as a click does.
        connect.Command!.Execute(connect.CommandParameter);
        await Until(() => popups.Content?.GetType().Name == "ConnectionModal");
        // Connecting can take up to 60 s; success means the card reports the connected entry and
        // the modal has closed.
        await Until(() => (bool)Card(module, "gateway").IsCurrentEntryConnected && popups.Content is null, 60);
        Assert.Equal(SSLVPNCommon.Models.Vpn.OpenvpnState.Connected, await TunnelState());
        Assert.Equal(ModuleApi.EModuleState.UpAndRunning, states[^1]);
        // The Plain gateway was started with this log; its last line shows the connect script
        // having run for the user.
        await Until(() => File.ReadAllLines(gateways.ScriptLog)[^1].StartsWith("connected alice"));

        Run(Card(module, "gateway").DisconnectCommand);
        // After disconnecting, both the card's label and the disconnect script's log line must be
        // seen.
        await Until(() => (string)Card(module, "gateway").ActionLabel == "Connect" && File.ReadAllLines(gateways.ScriptLog)[^1].StartsWith("disconnected alice"), 30);
        Assert.Equal(ModuleApi.EModuleState.Idle, states[^1]);
        // Unsubscribes so later tests do not add to this list.
        ShellTestApp.Shell.GetRequiredService<ModuleApi.Messaging.IMessageSubscriber>().Unsubscribe(record);
        mainWindow.Dispose();
        await Unload(loader, module);
    }

    /// <summary>
    /// An entry without a pinned hash meets an unaccepted certificate; it is inspected, accepted
    /// and pinned, then the tray menu and the flyout disconnect and reconnect.
    /// </summary>
    [AvaloniaFact]
    public async Task AnUntrustedCertificateIsShownAcceptedAndPinnedThenTheTrayAndFlyoutConnectAndDisconnect()
    {
        AddressBookTests.ResetBook();
        var id = await AddGatewayEntry(gateways.Plain, OpenvpnServer.Password, null, favorite: true);
        var (loader, module, window, mainWindow, popups) = await LoadForConnecting();

        Run(Card(module, "gateway").ConnectCommand, Card(module, "gateway"));
        // Waits until the connection modal shows its certificate error form with a non-empty
        // chain.
        await Until(() => popups.Content?.DataContext is { } modal && (bool)((dynamic)modal).CertificateErrorForm.IsVisible
            && ((System.Collections.IEnumerable)((dynamic)modal).CertificateErrorForm.CertificateErrorChain).Cast<object>().Any(), 30);
        dynamic connection = popups.Content!.DataContext!;
        // Its details show over the modal, which closing them brings back.
        Run(connection.CertificateErrorForm.ShowCertificatesModalCommand);
        await Until(() => popups.Content?.GetType().Name == "CertificatesModal");
        dynamic details = popups.Content!.DataContext!;
        // The first certificate in the chain has the SHA-256 the gateway printed at start.
        Assert.Equal(gateways.Plain.CertificateHash, (string)details.CertificateErrorChain[0].Fingerprint.Sha256);
        Run(details.CloseCommand);
        // Closing the details brings back the very same connection view model.
        await Until(() => popups.Content?.DataContext == connection);
        Run(connection.ValidateCertificateCommand);
        await Until(() => (bool)Card(module, "gateway").IsCurrentEntryConnected && popups.Content is null, 60);
        // Accepting stores the certificate's hash on the entry.
        Assert.Equal(gateways.Plain.CertificateHash, ((SSLVPNCommon.Models.AddressBook.BrivavikEntry)(await new AddressBookApiService(service.Client).GetAddressBookEntry(id, null))!).CertHash);

        // The module's tray menu offers the disconnection, then the favourite entry.
        NativeMenuItem TrayItem(string header) => module.RootMenuItem!.Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == header);
        // The tray item appears only once the module knows the tunnel is up.
        await Until(() => module.RootMenuItem!.Menu!.Items.OfType<NativeMenuItem>().Any(i => i.Header == "Disconnect"));
        TrayItem("Disconnect").Command!.Execute(null);
        await Until(() => (string)Card(module, "gateway").ActionLabel == "Connect", 30);
        // The entry is a favourite, so the tray lists it by name; a non-null Command means it can
        // connect.
        await Until(() => module.RootMenuItem!.Menu!.Items.OfType<NativeMenuItem>().Any(i => i.Header == "gateway" && i.Command != null));
        TrayItem("gateway").Command!.Execute(null);
        await Until(() => (bool)Card(module, "gateway").IsCurrentEntryConnected, 60);

        // The flyout's toggle disconnects, then connects its selected entry again.
        dynamic flyout = ((Control)module.MenuFlyoutContent!).DataContext!;
        // The toggle's command is compared by reference with the flyout's own commands to tell its
        // current role.
        await Until(() => flyout.ToggleViewData.ToggleCommand == flyout.DisconnectCommand);
        Run(flyout.ToggleViewData.ToggleCommand);
        await Until(() => flyout.ToggleViewData.ToggleCommand == flyout.ConnectCommand, 30);
        Run(flyout.ToggleViewData.ToggleCommand);
        await Until(() => (bool)Card(module, "gateway").IsCurrentEntryConnected, 60);
        Run(Card(module, "gateway").DisconnectCommand);
        await Until(() => (string)Card(module, "gateway").ActionLabel == "Connect", 30);
        mainWindow.Dispose();
        await Unload(loader, module);
    }

    /// <summary>
    /// A refusal the service recorded before the module loaded opens the certificate modal at
    /// start; later a tunnel whose entry was deleted is closed from the tray.
    /// </summary>
    [AvaloniaFact]
    public async Task ACertificateRefusedBeforeTheModuleStartedIsAcceptedFromTheModalItOpensThenConnectsAndIsPinned()
    {
        AddressBookTests.ResetBook();
        var id = await AddGatewayEntry(gateways.Plain, OpenvpnServer.Password, null);
        var entry = await new AddressBookApiService(service.Client).GetAddressBookEntry(id, null);
        // Connects directly through the API with the unpinned entry; the response is disposed at
        // once.
        using (await new SSLVPNCommon.ApiServices.Vpn.VpnApiService(service.Client).ConnectAsync(entry!, null, null))
        {
        }
        var (loader, module, window, mainWindow, popups) = await LoadForConnecting();

        // The module finds the refusal in the service's status and opens the modal on the entry.
        await Until(() => popups.Content?.DataContext is { } modal && (bool)((dynamic)modal).CertificateErrorForm.IsVisible, 30);
        // Accepting from the modal opened at start connects and pins the hash.
        Run(((dynamic)popups.Content!.DataContext!).ValidateCertificateCommand);
        await Until(() => (bool)Card(module, "gateway").IsCurrentEntryConnected && popups.Content is null, 60);
        Assert.Equal(gateways.Plain.CertificateHash, ((SSLVPNCommon.Models.AddressBook.BrivavikEntry)(await new AddressBookApiService(service.Client).GetAddressBookEntry(id, null))!).CertHash);
        mainWindow.Dispose();
        await Unload(loader, module);

        // A tunnel whose entry left the book before the module started is found, and closed from the tray.
        var book = new AddressBookApiService(service.Client);
        // The entry is now pinned, so this direct connection is expected to come up before the
        // entry is deleted.
        using (await new SSLVPNCommon.ApiServices.Vpn.VpnApiService(service.Client).ConnectAsync((await book.GetAddressBookEntry(id, null))!, null, null))
        {
        }
        Assert.True(await book.DeleteAddressBookEntry(id, null));
        (loader, module, window) = await LoadModule();
        // A fresh window becomes the main window; the first one's handle was disposed above.
        mainWindow = PickedFile.AsMainWindow(window);
        // With no entry left, the tray still offers Disconnect for the running tunnel.
        await Until(() => module.RootMenuItem!.Menu!.Items.OfType<NativeMenuItem>().Any(i => i.Header == "Disconnect"), 30);
        module.RootMenuItem!.Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == "Disconnect").Command!.Execute(null);
        // Polls the service, since no card reflects this tunnel.
        await UntilAsync(async () => await TunnelState() != SSLVPNCommon.Models.Vpn.OpenvpnState.Connected, 30);
        mainWindow.Dispose();
        await Unload(loader, module);
    }

    /// <summary>
    /// The entry needs an OTP code and holds a wrong password; the modal asks for the code, reports
    /// the failed attempt, and connects once both values are corrected.
    /// </summary>
    [AvaloniaFact]
    public async Task TheModalAsksTheOtpCodeShowsAWrongPasswordAndConnectsWithTheCorrectedOne()
    {
        AddressBookTests.ResetBook();
        // The WithOtp gateway's VPN server expects the password followed by the code, so "wrong"
        // fails even with the right code.
        await AddGatewayEntry(gateways.WithOtp, "wrong", gateways.WithOtp.CertificateHash, otp: true);
        var (loader, module, window, mainWindow, popups) = await LoadForConnecting();

        Run(Card(module, "gateway").ConnectCommand, Card(module, "gateway"));
        await Until(() => popups.Content?.DataContext is { } modal && (bool)((dynamic)modal).ErrorForm.IsVisible);
        dynamic connection = popups.Content!.DataContext!;
        // Before any attempt the connection is NotComplete and the error form asks for the code.
        Assert.Equal("NotComplete", connection.Connection.Status.ToString());
        Assert.True((bool)connection.ErrorForm.FormOtp);
        connection.ErrorForm.FormOtpPassword = Gateways.Otp;
        Run(connection.ConnectCommand);

        // With the code but the wrong password the attempt ends in ErrorOnConnect, shown at the
        // Error level.
        await Until(() => connection.Connection.Status.ToString() == "ErrorOnConnect" && (bool)connection.ErrorForm.IsVisible, 30);
        Assert.Equal("Error", connection.StateDisplay.Level.ToString());
        connection.ErrorForm.FormPassword = OpenvpnServer.Password;
        // The code is entered again together with the corrected password.
        connection.ErrorForm.FormOtpPassword = Gateways.Otp;
        Run(connection.ConnectCommand);
        await Until(() => (bool)Card(module, "gateway").IsCurrentEntryConnected && popups.Content is null, 60);
        Assert.Equal(SSLVPNCommon.Models.Vpn.OpenvpnState.Connected, await TunnelState());
        Run(Card(module, "gateway").DisconnectCommand);
        await Until(() => (string)Card(module, "gateway").ActionLabel == "Connect", 30);
        mainWindow.Dispose();
        await Unload(loader, module);
    }

    /// <summary>
    /// An OpenVPN entry stays up past the service's idle limit and after its openvpn process is
    /// killed, and the card follows a disconnection made through the API.
    /// </summary>
    [AvaloniaFact]
    public async Task AnOpenVpnEntryStaysConnectedPastTheWatchdogAndAKilledOpenvpnAndShowsATunnelClosedElsewhere()
    {
        AddressBookTests.ResetBook();
        var entry = await AddressBookTests.OpenVpn("gateway", File.ReadAllText(server.ClientProfile));
        (entry.Login, entry.Password) = (OpenvpnServer.User, OpenvpnServer.Password);
        await new AddressBookApiService(service.Client).AddAddressBookEntry(entry, null);
        var (loader, module, window, mainWindow, popups) = await LoadForConnecting();

        Run(Card(module, "gateway").ConnectCommand, Card(module, "gateway"));
        await Until(() => (bool)Card(module, "gateway").IsCurrentEntryConnected && popups.Content is null, 60);
        // The service closes a tunnel whose status nobody asks for within 15 s.
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; await Task.Delay(500))
            Dispatcher.UIThread.RunJobs();
        // Still connected after 20 s, because the loaded module keeps asking for the status.
        Assert.Equal(SSLVPNCommon.Models.Vpn.OpenvpnState.Connected, await TunnelState());

        // A killed openvpn is started again by the service; a tunnel closed elsewhere (the CLI)
        // shows on the card.
        System.Diagnostics.Process.Start("pkill", ["-f", "openvpn_client.ovpn"])!.WaitForExit();
        // A short pause before polling, so the state read next comes after the kill took effect.
        await Task.Delay(1000);
        // Polls the service for up to 30 s until the tunnel is Connected again.
        for (var until = DateTime.UtcNow.AddSeconds(30); await TunnelState() != SSLVPNCommon.Models.Vpn.OpenvpnState.Connected; await Task.Delay(500))
            Assert.True(DateTime.UtcNow < until, "not reconnected");
        Assert.True((bool)Card(module, "gateway").IsCurrentEntryConnected);
        (await new SSLVPNCommon.ApiServices.Vpn.VpnApiService(service.Client).DisconnectAsync()).Dispose();
        await Until(() => (string)Card(module, "gateway").ActionLabel == "Connect", 30);
        mainWindow.Dispose();
        await Unload(loader, module);
    }

    /// <summary>
    /// Connects a picked .ovpn file from the manual page reached through the flyout, then
    /// disconnects through the flyout's toggle.
    /// </summary>
    [AvaloniaFact]
    public async Task TheManualPageConnectsAnOvpnFileDirectly()
    {
        AddressBookTests.ResetBook();
        var (loader, module, window) = await LoadModule();
        using var mainWindow = PickedFile.AsMainWindow(window);
        var popups = ShellTestApp.Shell.GetRequiredService<SSLVPNClientFrontend.Services.ViewManagement.PopupContainerViewModel>();
        dynamic flyout = ((Control)module.MenuFlyoutContent!).DataContext!;
        // After navigating, the module's ViewModel is the manual page, rendered into the window to
        // check its view.
        Run(flyout.NavigateToManualMode);
        window.Content = module.ViewModel;
        window.UpdateLayout();
        Assert.Contains(window.GetVisualDescendants(), v => v.GetType().Name == "SslVpnManualModeView");

        dynamic manual = module.ViewModel!;
        // Selects the OpenVPN file form of the manual page instead of the gateway form.
        manual.FormEntry.IsBrivavikConnection = false;
        PickedFile.FilePath = server.ClientProfile;
        Run(manual.FormEntry.SelectOvpnFileCommand);
        manual.FormEntry.UserOvpn = OpenvpnServer.User;
        manual.FormEntry.PasswordOvpn = OpenvpnServer.Password;
        await Until(() => ((System.Windows.Input.ICommand)manual.ConnectCommand).CanExecute(null));
        Run(manual.ConnectCommand);
        await Until(() => popups.Content?.GetType().Name == "ConnectionModal");
        // Connected once the modal has closed and the toggle has switched to disconnecting.
        await Until(() => popups.Content is null && flyout.ToggleViewData.ToggleCommand == flyout.DisconnectCommand, 60);
        Assert.Equal(SSLVPNCommon.Models.Vpn.OpenvpnState.Connected, await TunnelState());
        Run(flyout.ToggleViewData.ToggleCommand);
        await Until(() => flyout.ToggleViewData.ToggleCommand == flyout.ConnectCommand, 30);
        await Unload(loader, module);
    }

    /// <summary>
    /// An SSO entry opens a browser, which logs in on the gateway portal and returns a callback
    /// URI; handing that URI to the module connects, and de-authentication removes the session
    /// cookie.
    /// </summary>
    [AvaloniaFact]
    public async Task AnSsoEntryLogsInOnThePortalConnectsThroughTheCallbackUriAndIsDeAuthenticated()
    {
        AddressBookTests.ResetBook();
        var sessions = new SSLVPNCommon.ApiServices.Sessions.SessionApiService(service.Client);
        // Clears every session cookie so the later count covers only this login.
        foreach (var cookie in await sessions.GetSessionCookies())
            await sessions.DeleteSessionCookie(cookie);
        await new AddressBookApiService(service.Client).AddAddressBookEntry(new SSLVPNCommon.Models.AddressBook.BrivavikSsoEntry
            { Name = "gateway", Description = "", Address = "127.0.0.1", Port = (ushort)gateways.Plain.Port, CertHash = gateways.Plain.CertificateHash }, null);
        // The browser is the stand-in of stubs/browser; the callback URI it opens comes back here,
        // where the shell hands it to the module.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var opener = Path.Combine(folder, "open");
        // A shell script that writes its first argument to a callback file in the temporary
        // folder; it is made executable for the user.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" > {folder}/callback\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepends stubs/browser to this process's PATH, so programs started from here find it
        // first.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/browser")) + ":" + path);
        Environment.SetEnvironmentVariable("BROWSER_LOGIN", $"{OpenvpnServer.User}:{OpenvpnServer.Password}");
        // Environment variables set for the programs started from this process, naming the login
        // and the opener script.
        Environment.SetEnvironmentVariable("BROWSER_CALLBACK_OPENER", opener);
        try
        {
            var (loader, module, window, mainWindow, popups) = await LoadForConnecting();
            Run(Card(module, "gateway").ConnectCommand, Card(module, "gateway"));
            await Until(() => File.Exists(Path.Combine(folder, "callback")), 30);
            // The URI written by the opener is passed to the module as the shell would; true means
            // the module accepted it.
            Assert.True(await module.HandleCustomUriInvocation(new Uri(File.ReadAllText(Path.Combine(folder, "callback")).Trim())));
            await Until(() => (bool)Card(module, "gateway").IsCurrentEntryConnected && popups.Content is null, 60);
            Assert.Equal(SSLVPNCommon.Models.Vpn.OpenvpnState.Connected, await TunnelState());
            Run(Card(module, "gateway").DisconnectCommand);
            await Until(() => (string)Card(module, "gateway").ActionLabel == "Connect", 30);

            // The login left exactly one session cookie with the service.
            Assert.Single(await sessions.GetSessionCookies());
            Run(Card(module, "gateway").DeAuthenticateCommand);
            // De-authenticating asks for confirmation in an alert, which is confirmed.
            Run(((dynamic)popups.Content!.DataContext!).ConfirmCommand);
            await Until(() => popups.Content is null);
            Assert.Empty(await sessions.GetSessionCookies());
            mainWindow.Dispose();
            await Unload(loader, module);
        }
        finally
        {
            // Restores PATH and removes the temporary folder even when the test fails.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>Shows a page of the module as the shell does, after choosing it in the flyout.</summary>
    private static dynamic Navigate(ModuleApi.IModuleApi module, Window window, string command, string view)
    {
        // Reads the flyout's command property by reflection, runs it, renders the page that
        // becomes the module's ViewModel and checks its view type. Returns that view model for
        // dynamic use.
        var flyout = ((Control)module.MenuFlyoutContent!).DataContext!;
        Run(flyout.GetType().GetProperty(command)!.GetValue(flyout)!);
        window.Content = module.ViewModel;
        window.UpdateLayout();
        Assert.Contains(window.GetVisualDescendants(), v => v.GetType().Name == view);
        return module.ViewModel!;
    }

    /// <summary>
    /// The parameters page's debug switch sets the service's log level, and a reloaded module shows
    /// the saved level.
    /// </summary>
    [AvaloniaFact]
    public async Task TheDebugSwitchSetsTheServiceLogLevelAndShowsTheSavedSettingAtStart()
    {
        var settings = new SSLVPNCommon.ApiServices.SettingsApi.SettingsApiService(service.Client);
        // The level in force before the test, put back in the finally block.
        var before = (await settings.GetSettingsAsync()).LogLevel;
        try
        {
            // Starting from Debug, the first pass expects the switch on and turns it off; the
            // second expects it off and turns it on.
            await settings.SetBackendLogLevelAsync(Serilog.Events.LogEventLevel.Debug);
            foreach (var debug in new[] { false, true })
            {
                var (loader, module, window) = await LoadModule();
                dynamic parameters = Navigate(module, window, "NavigateToParameters", "SslVpnParametersView");
                Assert.Equal(!debug, (bool)parameters.IsDebugMode);
                // The service's answer to the switch's own request: read before it, the settings
                // file the service is writing could be met (it is locked while open).
                var answered = new TaskCompletionSource();
                // Listens to HttpClient's diagnostic events; the Stop event carries the finished
                // request, and only the log-level request completes the source.
                using var subscription = System.Diagnostics.DiagnosticListener.AllListeners
                    .Where(listener => listener.Name == "HttpHandlerDiagnosticListener")
                    .SelectMany(listener => listener)
                    .Where(e => e.Key == "System.Net.Http.HttpRequestOut.Stop")
                    .Select(e => (HttpRequestMessage)e.Value!.GetType().GetProperty("Request")!.GetValue(e.Value)!)
                    .Where(request => request.RequestUri!.AbsolutePath.EndsWith("/settings/loglevel"))
                    .Subscribe(_ => answered.TrySetResult());
                // Setting the switch makes the module send its request to the service.
                parameters.IsDebugMode = debug;
                await Until(() => answered.Task.IsCompleted);
                var expected = debug ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Information;
                // Off gives Information, on gives Debug.
                Assert.Equal(expected, (await settings.GetSettingsAsync()).LogLevel);
                // The subscription is disposed at the end of each pass, before the next load.
                await Unload(loader, module);
            }
        }
        finally
        {
            await settings.SetBackendLogLevelAsync(before);
        }
    }

    /// <summary>
    /// The log page shows the connection's Up event and filters by text; a book imported through
    /// the CLI replaces the listed entries and closes the tunnel.
    /// </summary>
    [AvaloniaFact]
    public async Task TheLogPageFollowsAndFiltersTheEventsOfAConnectionAndABookChangedByTheCliShowsInThePage()
    {
        AddressBookTests.ResetBook();
        await AddGatewayEntry(gateways.Plain, OpenvpnServer.Password, gateways.Plain.CertificateHash);
        var (loader, module, window, mainWindow, popups) = await LoadForConnecting();
        var card = Card(module, "gateway");
        // Local time, compared with the log items' Date so events from earlier tests are ignored.
        var started = DateTime.Now;
        dynamic log = Navigate(module, window, "NavigateToLog", "SslVpnLogView");

        Run(card.ConnectCommand, card);
        // Waits for an Up event of "gateway" logged since the start.
        await Until(() => ((IEnumerable<dynamic>)log.FilteredLogs).Any(l => l.Name == "gateway" && l.Type.ToString() == "Up" && l.Date >= started), 60);
        window.UpdateLayout();
        Assert.Contains(window.GetVisualDescendants(), v => v.GetType().Name == "LogItem");
        // Text matching no log leaves the filtered list empty.
        log.FilterText = "no such access";
        await Until(() => ((IEnumerable<dynamic>)log.FilteredLogs).Count() == 0);
        // Upper-case "GATE" still finds the "gateway" events, so the filter ignores case.
        log.FilterText = "GATE";
        await Until(() => ((IEnumerable<dynamic>)log.FilteredLogs).Any());
        Assert.All((IEnumerable<dynamic>)log.FilteredLogs, l => Assert.Equal("gateway", (string)l.Name));

        // A book imported by the CLI replaces the one shown, and the tunnel it held is closed.
        var book = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.book");
        // A readable book with two entries, distinct from the current one.
        File.WriteAllText(book, """
            {"EncryptedPassword":false,"Entries":[
              {"Id":0,"Name":"office","Login":"a","Password":"p","Address":"127.0.0.1","Port":443},
              {"Id":1,"Name":"home","Login":"a","Password":"p","Address":"127.0.0.1","Port":443}]}
            """);
        // The CLI exits with code 0 after the import.
        Assert.Equal(0, (await CliTests.Cli(["import", book])).Code);
        Navigate(module, window, "NavigateToAccessManagement", "SslVpnAccessManagementView");
        await Until(() => EntryNames(window, module) is ["office", "home"], 30);
        // The import also ends the tunnel opened by the earlier connection.
        await UntilAsync(async () => await TunnelState() != SSLVPNCommon.Models.Vpn.OpenvpnState.Connected);
        mainWindow.Dispose();
        await Unload(loader, module);
    }

    /// <summary>
    /// Aborting from the connection modal closes it, leaves no tunnel up and restores the card's
    /// Connect label.
    /// </summary>
    [AvaloniaFact]
    public async Task AConnectionIsAbortedFromTheModalWhileConnecting()
    {
        AddressBookTests.ResetBook();
        await AddGatewayEntry(gateways.Plain, OpenvpnServer.Password, gateways.Plain.CertificateHash);
        var (loader, module, window, mainWindow, popups) = await LoadForConnecting();

        Run(Card(module, "gateway").ConnectCommand, Card(module, "gateway"));
        await Until(() => popups.Content?.GetType().Name == "ConnectionModal");
        Run(((dynamic)popups.Content!.DataContext!).AbortConnectionCommand);
        await Until(() => popups.Content is null, 30);
        Assert.NotEqual(SSLVPNCommon.Models.Vpn.OpenvpnState.Connected, await TunnelState());
        Assert.Equal("Connect", (string)Card(module, "gateway").ActionLabel);
        mainWindow.Dispose();
        await Unload(loader, module);
    }

    /// <summary>
    /// Favourites sort first, the search box filters names, and the error page replaces the list
    /// while the service is stopped.
    /// </summary>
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

        var (loader, module, window) = await LoadModule();
        string?[] Names() => EntryNames(window, module);
        // "home" is the favourite, so it leads; the others keep the order they were added.
        await Until(() => Names() is ["home", "office", "lab"]);

        // "O" matches "home" and "office" regardless of case and drops "lab".
        window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "PART_SearchBox").Text = "O";
        await Until(() => Names() is ["home", "office"]);

        // While stopped, no card is listed and the error view is shown.
        service.Stop();
        try
        {
            await Until(() => Names().Length == 0 && window.GetVisualDescendants().Any(v => v.GetType().Name == "SslVpnErrorView"));
        }
        finally
        {
            // Restarted even when the wait fails, so later tests find the service.
            service.Start();
        }
        // After the restart the list returns with the search still applied.
        await Until(() => Names() is ["home", "office"]);
        await Unload(loader, module);
    }
}
