/*
 * Runs AddressBookApiService against FakeService, then checks both the requests it sent and how it
 * read the replies. Replies are queued in the order the calls are made, so each test's call order
 * must match its Reply order. Recorded requests are then inspected by index in that same order.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.Exceptions;
using SSLVPNCommon.Models.AddressBook;

namespace Common.Tests;

public class AddressBookApiTests
{
    /// <summary>
    /// Three entries: one with login, address and port; one with address and port but no login; and
    /// one with an .ovpn path. The first test expects them back as BrivavikEntry, BrivavikSsoEntry
    /// and OpenVpnEntry, in that order.
    /// </summary>
    private const string Entries = """
        {"Entries":[
          {"Id":1,"Name":"office","Login":"alice","Password":"pw","Address":"gw.example","Port":443},
          {"Id":2,"Name":"sso","Address":"sso.example","Port":8443},
          {"Id":3,"Name":"lab","Login":"bob","Password":"pw","OvpnFilePath":"/x/lab.ovpn","OvpnFileName":"lab.ovpn"}]}
        """;

    [Fact]
    public async Task GetSendsThePasswordAndReadsEachEntryKind()
    {
        await using var service = new FakeService().Reply(200, Entries);
        var book = await new AddressBookApiService(service.Client).GetAddressBook("secret");

        var request = Assert.Single(service.Requests);
        Assert.Equal(("POST", "/v1.0.0/addressbook/get"), (request.Method, request.Path));
        // The password must travel in the JSON body's Password field, not in the path.
        Assert.Equal("secret", JsonDocument.Parse(request.Body).RootElement.GetProperty("Password").GetString());
        Assert.Collection(book.Entries,
            e => Assert.Equal("alice", Assert.IsType<BrivavikEntry>(e).Login),
            e => Assert.Equal(8443, Assert.IsType<BrivavikSsoEntry>(e).Port),
            e => Assert.Equal("lab.ovpn", Assert.IsType<OpenVpnEntry>(e).OvpnFileName));
    }

    [Fact]
    public async Task ErrorAnswersMapToTheirResults()
    {
        // Replies are consumed in call order: 403 for the first GetAddressBook, 404 for the
        // second, and 400 with the three name lists for the import.
        await using var service = new FakeService()
            .Reply(403)
            .Reply(404)
            .Reply(400, """{"InvalidEntries":["bad"],"DuplicateNames":["twice"],"AutomountEntries":["a","b"]}""");
        var api = new AddressBookApiService(service.Client);

        // A 403 is expected to throw UnauthorizedAccessException. A 404, on the next line, is
        // expected to return null instead of throwing.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.GetAddressBook("wrong"));
        Assert.Null(await api.GetAddressBook(null));
        // The 400 body's lists are expected to be copied, unchanged and in order, into the
        // exception's three properties.
        var invalid = await Assert.ThrowsAsync<InvalidAddressBookException>(() => api.ImportAddressBook(new MemoryStream([1, 2]), null));
        Assert.Equal(["bad"], invalid.InvalidEntries);
        Assert.Equal(["twice"], invalid.DuplicateNames);
        Assert.Equal(["a", "b"], invalid.AutomountEntries);
    }

    [Fact]
    public async Task ExportAndImportCarryTheBookAsBase64Gzip()
    {
        var book = Encoding.UTF8.GetBytes("address book bytes");
        var exported = new MemoryStream();
        using (var gzip = new GZipStream(exported, CompressionMode.Compress, leaveOpen: true))
            gzip.Write(book);
        // The export reply is the gzipped book encoded in base64. The next reply, Entries, answers
        // the import.
        await using var service = new FakeService()
            .Reply(200, Convert.ToBase64String(exported.ToArray()))
            .Reply(200, Entries);
        var api = new AddressBookApiService(service.Client);

        var target = new MemoryStream();
        // ExportAddressBook is expected to decode and decompress the reply, so target ends up
        // holding the plain bytes and the call returns true.
        Assert.True(await api.ExportAddressBook("exportPw", "pw", target));
        Assert.Equal(book, target.ToArray());

        var imported = await api.ImportAddressBook(new MemoryStream(book), "pw");
        Assert.Equal(3, imported.Entries.Length);
        // Requests[1] is the import because the export was the first request. Its Content must be
        // base64 of the gzipped stream, which the test checks by undoing both steps.
        var content = JsonDocument.Parse(service.Requests[1].Body).RootElement.GetProperty("Content").GetString()!;
        using var unzip = new GZipStream(new MemoryStream(Convert.FromBase64String(content)), CompressionMode.Decompress);
        var sent = new MemoryStream();
        unzip.CopyTo(sent);
        Assert.Equal(book, sent.ToArray());
        Assert.Equal("/v1.0.0/addressbook/import", service.Requests[1].Path);
    }
}
