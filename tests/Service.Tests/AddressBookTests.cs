/*
 * Drives the address book through the running service's HTTP API as the root user. Each test
 * starts from an empty book, because the constructor deletes root's book and site folders. Helpers
 * build gateway and OpenVPN entries, the latter backed by a temporary profile file, and read the
 * book's last update time from /status. The tests cover adding, reading, updating and deleting
 * each kind of entry, and password protection and its changes. They also cover name conflicts,
 * export and import with and without an export password, refusal of an invalid book with its
 * faults listed, and migration of an old zipped book in its plain and encrypted forms.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using SharedFilesLocation;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.Exceptions;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.Status;

namespace Service.Tests;

[Collection(nameof(RunningService))]
public class AddressBookTests
{
    private readonly RunningService _service;
    private readonly AddressBookApiService _api;

    public AddressBookTests(RunningService service)
    {
        _service = service;
        _api = new AddressBookApiService(service.Client);
        // Runs for every test, because xUnit builds a new test class instance per test.
        ResetBook();
    }

    /// <summary>Removes the calling user's (root's) book and sites, so each test starts without them.</summary>
    internal static void ResetBook()
    {
        // Both the book folder and the per-user sites folder are removed recursively; a missing
        // folder is skipped.
        foreach (var folder in new[] { Path.Combine(FilesLocation.GetAddressbooksDirPath(), "root"), FilesLocation.GetUserSitesDirPath("root") })
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }

    internal static BrivavikEntry Gateway(string name, bool autoMount = false) => new()
    {
        Name = name, Description = "", Address = "127.0.0.1", Port = 8443, Login = "alice", Password = "secret", FallbackAddress = "", AutoMount = autoMount,
    };

    internal static async Task<OpenVpnEntry> OpenVpn(string name, string profile)
    {
        // A fresh file name per call keeps profiles of different entries apart.
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.ovpn");
        await File.WriteAllTextAsync(path, profile);
        return new OpenVpnEntry { Name = name, Description = "", Login = "bob", Password = "pw", OvpnFilePath = path };
    }

    private async Task<DateTimeOffset> UpdateTime()
    {
        using var answer = await _service.Client.Get("/status");
        // This timestamp lets the export test check that an import counts as a book update.
        return (await answer.Content.ReadFromJsonAsync<ServiceStatus>())!.LastAddressBookUpdateTime;
    }

    [Fact]
    public async Task EntriesOfEachKindAreAddedReadUpdatedAndDeleted()
    {
        var gateway = await _api.AddAddressBookEntry(Gateway("office"), null);
        var sso = await _api.AddAddressBookEntry(new BrivavikSsoEntry { Name = "portal", Description = "", Address = "sso.example", Port = 443, IsFavorite = true }, null);
        var ovpn = await _api.AddAddressBookEntry(await OpenVpn("lab", "remote 127.0.0.1 1194\n"), null);

        var book = await _api.GetAddressBook(null);
        // Entries come back in the order they were added.
        Assert.Equal(["office", "portal", "lab"], book.Entries.Select(e => e.Name));
        Assert.Equal("secret", Assert.IsType<BrivavikEntry>(await _api.GetAddressBookEntry(gateway.Id, null)).Password);
        // The service keeps its own copy of the profile, so the stored path is read instead of the
        // temporary one.
        var storedProfile = Assert.IsType<OpenVpnEntry>(await _api.GetAddressBookEntry(ovpn.Id, null)).OvpnFilePath;
        Assert.Equal("remote 127.0.0.1 1194\n", await File.ReadAllTextAsync(storedProfile));

        var renamed = (BrivavikEntry)gateway;
        renamed.Name = "head office";
        renamed.Port = 9443;
        Assert.Equal(9443, Assert.IsType<BrivavikEntry>(await _api.UpdateAddressBookEntry(renamed, null)).Port);
        var newProfile = await OpenVpn("lab", "remote 127.0.0.2 1194\n");
        newProfile.Id = ovpn.Id;
        // The flag makes the update take the new file; without it only the entry's fields would
        // change.
        newProfile.HasOvpnFileChanged = true;
        var replaced = Assert.IsType<OpenVpnEntry>(await _api.UpdateAddressBookEntry(newProfile, null));
        Assert.Equal("remote 127.0.0.2 1194\n", await File.ReadAllTextAsync(replaced.OvpnFilePath));
        // A new file under a name no site can take is refused, and the entry keeps its file.
        var refused = await OpenVpn("lab/2", "remote 127.0.0.3 1194\n");
        refused.Id = ovpn.Id;
        refused.HasOvpnFileChanged = true;
        Assert.Null(await _api.UpdateAddressBookEntry(refused, null));
        Assert.Equal("remote 127.0.0.2 1194\n", await File.ReadAllTextAsync(Assert.IsType<OpenVpnEntry>(await _api.GetAddressBookEntry(ovpn.Id, null)).OvpnFilePath));

        // Marking an entry returns it flagged as the last connection.
        Assert.True((await _api.SetEntryAsLastConnection(gateway.Id, null)).IsLastConnection);
        var metadata = await _api.GetAddressBookMetaData(CancellationToken.None);
        // The metadata lists only the gateway and SSO entries here, not the OpenVPN one, and
        // sorting makes the check ignore their order.
        Assert.Equal(["head office", "portal"], metadata.Entries.Select(e => e.Name).Order());
        Assert.Equal(gateway.Id, Assert.Single(metadata.Entries, e => e.IsLastConnection).Id);

        Assert.True(await _api.DeleteAddressBookEntry(sso.Id, null));
        Assert.Equal(["head office", "lab"], (await _api.GetAddressBook(null)).Entries.Select(e => e.Name));
        // A deleted entry reads back as null.
        Assert.Null(await _api.GetAddressBookEntry(sso.Id, null));
    }

    [Fact]
    public async Task ProtectedBookNeedsItsPassword()
    {
        await _api.AddAddressBookEntry(Gateway("office"), null);
        await _api.AddAddressBookEntry(Gateway("home"), null);

        Assert.True(await _api.EncryptAddressBook("first", null));
        Assert.True((await _api.GetAddressBookMetaData(CancellationToken.None)).IsEncrypted);
        // Once encrypted, the book is refused both with a wrong password and with none.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _api.GetAddressBook("wrong"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _api.GetAddressBook(null));
        // Changing the password needs the current one: a wrong one returns false.
        Assert.False(await _api.EncryptAddressBook("second", "wrong"));
        Assert.True(await _api.EncryptAddressBook("second", "first"));
        Assert.Equal("secret", ((BrivavikEntry)(await _api.GetAddressBook("second")).Entries[0]).Password);
        // An empty new password removes the protection, so the book reads again with no password.
        Assert.True(await _api.EncryptAddressBook("", "second"));
        Assert.Equal(2, (await _api.GetAddressBook(null)).Entries.Length);
    }

    [Fact]
    public async Task NameAlreadyUsedIsAConflict()
    {
        await _api.AddAddressBookEntry(Gateway("office"), null);
        await _api.AddAddressBookEntry(Gateway("home"), null);

        // A raw POST exposes the HTTP status code, here 409 for a name already in use.
        using var answer = await _service.Client.Post("/addressbook", new { AddressBookEntry = Gateway("office"), Password = (string?)null });

        Assert.Equal(HttpStatusCode.Conflict, answer.StatusCode);
        // An OpenVPN entry under a used name leaves no site folder behind.
        await _api.AddAddressBookEntry(await OpenVpn("lab", "remote 127.0.0.1 1194\n"), null);
        // The duplicate OpenVPN add returns null, and only the first entry's site folder remains.
        Assert.Null(await _api.AddAddressBookEntry(await OpenVpn("lab", "remote 127.0.0.2 1194\n"), null));
        Assert.Single(Directory.GetDirectories(FilesLocation.GetUserSitesDirPath("root")));
    }

    [Fact]
    public async Task ExportedBookImportsBackWithAndWithoutExportPassword()
    {
        await _api.AddAddressBookEntry(Gateway("office"), null);
        await _api.AddAddressBookEntry(await OpenVpn("lab", "remote 127.0.0.1 1194\n"), null);

        // The same round trip runs once unprotected and once with an export password.
        foreach (var exportPassword in new[] { (string?)null, "export" })
        {
            var file = new MemoryStream();
            Assert.True(await _api.ExportAddressBook(exportPassword!, null, file));
            if (exportPassword is null)
            {
                // The profile travels gzipped and whole: its trailer ends with the profile's length.
                var profile = Convert.FromBase64String(System.Text.Json.JsonDocument.Parse(file.ToArray()).RootElement.GetProperty("Entries")[1].GetProperty("OvpnFileContent").GetString()!);
                Assert.Equal(22, BitConverter.ToInt32(profile, profile.Length - 4));
            }
            // Clearing the book first makes the import start from nothing.
            ResetBook();
            var before = await UpdateTime();

            if (exportPassword is not null)
                await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _api.ImportAddressBook(new MemoryStream(file.ToArray()), null));
            var imported = await _api.ImportAddressBook(new MemoryStream(file.ToArray()), exportPassword!);
            Assert.True(await UpdateTime() > before);

            Assert.Equal(["office", "lab"], imported.Entries.Select(e => e.Name));
            // An import with an export password leaves the book encrypted, and later reads need
            // that same password.
            Assert.Equal(exportPassword is not null, (await _api.GetAddressBookMetaData(CancellationToken.None)).IsEncrypted);
            var lab = Assert.IsType<OpenVpnEntry>((await _api.GetAddressBook(exportPassword!)).Entries[1]);
            Assert.Equal("remote 127.0.0.1 1194\n", await File.ReadAllTextAsync(lab.OvpnFilePath));
        }
    }

    [Fact]
    public async Task InvalidBookIsRefusedWithItsFaults()
    {
        var book = """
            {"EncryptedPassword":false,"Entries":[
              {"Id":0,"Name":"twice","Login":"a","Password":"p","Address":"127.0.0.1","Port":443,"AutoMount":true},
              {"Id":1,"Name":"twice","Login":"a","Password":"p","Address":"127.0.0.1","Port":443,"AutoMount":true},
              {"Id":2,"Name":"broken","Login":"a","Password":"p","Address":"not an address!","Port":443}]}
            """;

        // The whole book is refused, with the faults collected in the exception rather than thrown
        // on the first one.
        var invalid = await Assert.ThrowsAsync<InvalidAddressBookException>(() => _api.ImportAddressBook(new MemoryStream(Encoding.UTF8.GetBytes(book)), null));

        Assert.Equal(["broken"], invalid.InvalidEntries);
        Assert.Equal(["twice"], invalid.DuplicateNames);
        // Both "twice" entries set AutoMount, so the name appears twice here, while the duplicate
        // list names it once.
        Assert.Equal(["twice", "twice"], invalid.AutomountEntries);
        // Nothing from the refused book was stored.
        Assert.Null(await _api.GetAddressBook(null));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("old secret")]
    public async Task OldFormatBookIsMigrated(string? password)
    {
        const string xml = """
            <?xml version="1.0" encoding="utf-8"?>
            <Ixdator>
              <General><FileFormatVersion>1</FileFormatVersion><EncryptedPassword>false</EncryptedPassword><EPS>0</EPS></General>
              <Clients>
                <Client><Id>1</Id><Name>office</Name><Address>gw.example:8443</Address><Login>alice</Login><OTP>1</OTP></Client>
                <Client><Id>2</Name><Address>10.1.2.3</Address><Login>bob</Login><OTP>0</OTP></Client>
              </Clients>
            </Ixdator>
            """;
        var content = Encoding.UTF8.GetBytes(xml.Replace("<Id>2</Name>", "<Id>2</Id><Name>home</Name>"));
        if (password is not null)
            content = EncryptOldFormat(content, password);
        // The old book is a zip named AddrBook.gap in the user's old local data folder, holding
        // the entry AddrBook.gup.
        var folder = FilesLocation.GetOldUserLocalAppDataDirPath("root");
        Directory.CreateDirectory(folder);
        var gap = Path.Combine(folder, "AddrBook.gap");
        // Deleting first avoids reusing a file left by the other theory case, and File.Delete does
        // not throw when the file is missing.
        File.Delete(gap);
        using (var zip = ZipFile.Open(gap, ZipArchiveMode.Create))
        await using (var entry = zip.CreateEntry("AddrBook.gup").Open())
            await entry.WriteAsync(content);

        if (password is not null)
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _api.MigrateAddressBook("wrong"));
        // The null case passes no password and reads the plain XML.
        var migrated = await _api.MigrateAddressBook(password!);
        // The old file is removed so that no later test migrates it again.
        File.Delete(gap);

        // The port is split from the address ("gw.example:8443" gives port 8443) or defaults to
        // 443, and OTP 1 or 0 maps to true or false.
        Assert.Collection(migrated.Entries,
            e => Assert.Equal(("office", "gw.example", (ushort)8443, true), (e.Name, ((BrivavikEntry)e).Address, ((BrivavikEntry)e).Port, ((BrivavikEntry)e).Otp)),
            e => Assert.Equal(("home", "10.1.2.3", (ushort)443, false), (e.Name, ((BrivavikEntry)e).Address, ((BrivavikEntry)e).Port, ((BrivavikEntry)e).Otp)));
        Assert.Equal(["office", "home"], (await _api.GetAddressBook(password!)).Entries.Select(e => e.Name));
    }

    /// <summary>
    /// The old encrypted format: "!ENCRYPT=", 4, then the signature and the XML under AES in CFB-8
    /// mode, keyed with the password padded with ÿ to 16 characters, with a fixed IV.
    /// </summary>
    private static byte[] EncryptOldFormat(byte[] content, string password)
    {
        using var aes = Aes.Create();
        // Latin1 turns each character into one byte, so the key is 16 bytes (AES-128): "old
        // secret" has 10 characters, padded with 6 ÿ.
        aes.Key = Encoding.Latin1.GetBytes((password + new string('ÿ', 16))[..16]);
        byte[] iv = [0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF, 0x00];
        byte[] plain = [.. Encoding.UTF8.GetBytes("IXDATOR Configuration File\r\n"), .. content];
        // CFB with 8-bit feedback and no padding gives ciphertext as long as the signature plus
        // content.
        var encrypted = aes.EncryptCfb(plain, iv, PaddingMode.None, 8);
        return [.. Encoding.UTF8.GetBytes("!ENCRYPT="), 4, .. encrypted];
    }
}
