/*
 * Runs the built CLI as a separate process against the running service, the OpenVPN server and the
 * gateways shared by the collection. The Cli helper feeds prompt answers on standard input, one
 * per second, and returns the exit code and all output. Book files are written as JSON, with the
 * OpenVPN profile gzipped and base64-encoded, then imported through the CLI. The tests cover
 * import, list, export and password prompts, migration of the old book, and connecting, status and
 * disconnecting with address book entries and direct connections, including OTP and certificate
 * questions.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using SharedFilesLocation;
using SSLVPNCommon.ApiServices.AddressBook;

namespace Service.Tests;

/// <summary>
/// The built CLI, run as a user types its commands, against the running service and stand-ins.
/// </summary>
[Collection(nameof(RunningService))]
public class CliTests
{
    private readonly RunningService _service;
    private readonly OpenvpnServer _server;
    private readonly Gateways _gateways;

    public CliTests(RunningService service, OpenvpnServer server, Gateways gateways)
    {
        _service = service;
        _server = server;
        _gateways = gateways;
        // Each test starts from an empty address book for root.
        AddressBookTests.ResetBook();
    }

    /// <summary>Runs the CLI; the input lines are typed one by one, a second apart.</summary>
    internal static async Task<(int Code, string Output)> Cli(string[] arguments, params string[] input)
    {
        // The CLI build is found like the tests': five folders up, then the same build
        // configuration and target framework.
        var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../SSLVPNCLI/bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/SSLVPNCLI.dll"));
        using var cli = Process.Start(new ProcessStartInfo("dotnet", [dll, .. arguments])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        // Output is read from the start, before any input is written, so a full output pipe cannot
        // stall the process.
        var output = cli.StandardOutput.ReadToEndAsync();
        foreach (var line in input)
        {
            // The pause gives the CLI time to print its prompt before the answer arrives.
            await Task.Delay(1000);
            await cli.StandardInput.WriteLineAsync(line);
        }
        // Closing input tells the CLI no more answers are coming.
        cli.StandardInput.Close();
        await cli.WaitForExitAsync();
        return (cli.ExitCode, await output);
    }

    private async Task<string> BookFile(params object[] entries)
    {
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.book");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new { EncryptedPassword = false, Entries = entries }));
        return path;
    }

    private async Task<string> TwoEntries()
    {
        using var profile = new MemoryStream();
        // leaveOpen keeps the memory stream usable after disposing the gzip stream, which flushes
        // the compressed data into it.
        using (var gzip = new GZipStream(profile, CompressionMode.Compress, leaveOpen: true))
            gzip.Write(await File.ReadAllBytesAsync(_server.ClientProfile));
        return await BookFile(
            new { Id = 0, Name = "gateway", Description = "", Address = "127.0.0.1", Port = _gateways.Plain.Port, Login = OpenvpnServer.User, Password = OpenvpnServer.Password, FallbackAddress = "" },
            new { Id = 1, Name = "lab", Description = "", Login = OpenvpnServer.User, Password = OpenvpnServer.Password, OvpnFileName = "client.ovpn", OvpnFileContent = Convert.ToBase64String(profile.ToArray()) });
    }

    [Fact]
    public async Task AddressBookCommands()
    {
        Assert.Equal((1, "Provided file does not exist\n"), await Cli(["import", "/nonexistent.book"]));
        var book = await TwoEntries();
        Assert.Equal((0, "Address book imported successfully\n"), await Cli(["import", book]));
        var list = (await Cli(["list"])).Output;
        Assert.Contains("| gateway |", list);
        Assert.Contains("| lab ", list);

        var exported = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.book");
        // Filling the target with a longer text makes the import below succeed only if export
        // replaced the whole file.
        await File.WriteAllTextAsync(exported, new string('x', 100_000));
        Assert.Contains("exported successfully", (await Cli(["export", exported])).Output);
        AddressBookTests.ResetBook();
        Assert.Equal((0, "Address book imported successfully\n"), await Cli(["import-addressbook", "-f", exported]));
        Assert.Equal(2, (await new AddressBookApiService(_service.Client).GetAddressBook(null)).Entries.Length);
        var twice = await BookFile(new { Id = 0, Name = "twice", Description = "", Address = "127.0.0.1", Port = 443 }, new { Id = 1, Name = "twice", Description = "", Address = "127.0.0.2", Port = 443 });
        var invalid = await Cli(["import-addressbook", "-f", twice]);
        // Exit code 2 means the book was refused as invalid, with its faults printed.
        Assert.Equal(2, invalid.Code);
        Assert.Contains("Duplicate names: twice", invalid.Output);

        await new AddressBookApiService(_service.Client).EncryptAddressBook("pw", null);
        Assert.Contains("or the password is incorrect", (await Cli(["list", "-p", "wrong"])).Output);
        // With -i the password is read from input, here "pw".
        Assert.Contains("| gateway |", (await Cli(["list", "-i"], "pw")).Output);
        Assert.Contains("Failed to export", (await Cli(["export", exported, "-p", "wrong"])).Output);
        // The two answers are taken in order, as book password and export password.
        Assert.Contains("exported successfully", (await Cli(["export", exported, "-i"], "pw", "export")).Output);
        // Exit code 3: the export is protected and no password was given.
        Assert.Equal(3, (await Cli(["import-addressbook", "-f", exported])).Code);
        Assert.Equal(0, (await Cli(["import", exported, "-p", "export"])).Code);
    }

    [Fact]
    public async Task MigrateCommandBringsInTheOldBook()
    {
        var gap = Path.Combine(FilesLocation.GetOldUserLocalAppDataDirPath("root"), "AddrBook.gap");
        File.Delete(gap);
        // With no old book present, migration fails.
        Assert.Contains("Failed to migrate", (await Cli(["migrate"])).Output);

        Directory.CreateDirectory(Path.GetDirectoryName(gap)!);
        using (var zip = ZipFile.Open(gap, ZipArchiveMode.Create))
        await using (var entry = zip.CreateEntry("AddrBook.gup").Open())
            await entry.WriteAsync(Encoding.UTF8.GetBytes("<Ixdator><General><EncryptedPassword>false</EncryptedPassword><EPS>0</EPS></General><Clients>"
                + "<Client><Id>1</Id><Name>office</Name><Address>gw.example</Address><Login>alice</Login></Client>"
                + "<Client><Id>2</Id><Name>home</Name><Address>10.1.2.3</Address><Login>bob</Login></Client></Clients></Ixdator>"));

        Assert.Contains("migrated successfully", (await Cli(["migrate"])).Output);
        File.Delete(gap);
        Assert.Contains("| home ", (await Cli(["list"])).Output);
    }

    [Fact]
    public async Task VpnCommands()
    {
        // The import result is ignored because setup only needs the entries, and disconnecting
        // first clears any tunnel left from an earlier test.
        await Cli(["import", await TwoEntries()]);
        await Cli(["disconnect"]);

        Assert.Contains("Entry not found", (await Cli(["connect", "42"])).Output);
        // connect stays until Enter is pressed; status and disconnect come meanwhile.
        var connect = Cli(["connect", "1"], "");
        await Task.Delay(500);
        // The connect process waits a second before its Enter arrives, so status is checked while
        // it is still running.
        Assert.Equal("Connected\n", (await Cli(["status"])).Output);
        Assert.Contains("Connected", (await connect).Output);
        Assert.Contains("Disconnected", (await Cli(["disconnect"])).Output);
        // After disconnecting, status no longer prints "Connected".
        Assert.NotEqual("Connected\n", (await Cli(["status"])).Output);

        Assert.Contains("failed to authenticate", (await Cli(["directconnectovpn", _server.ClientProfile, OpenvpnServer.User, "wrong"])).Output);
        // Disconnecting clears the failed attempt before the next connection.
        await Cli(["disconnect"]);
        Assert.Contains("Connected", (await Cli(["directconnectovpn", _server.ClientProfile, OpenvpnServer.User, OpenvpnServer.Password])).Output);

        // A refused OTP code, then the right one at once: the new attempt gets the certificate question again.
        var port = _gateways.WithOtp.Port.ToString();
        Assert.Contains("BadLoginOrPassword", (await Cli(["directconnect", "127.0.0.1", OpenvpnServer.User, OpenvpnServer.Password, port, "-o", "000000", "-t"])).Output);
        var trusted = await Cli(["directconnect", "127.0.0.1", OpenvpnServer.User, OpenvpnServer.Password, port, "-o", Gateways.Otp], "y");
        // The answer "y" accepts the certificate, whose SHA-256 hash is printed with the question.
        Assert.Contains($"Sha256 hash is {_gateways.WithOtp.CertificateHash}", trusted.Output);
        Assert.EndsWith("Connected\n", trusted.Output);
        Assert.Contains("Disconnected", (await Cli(["disconnect"])).Output);
    }
}
