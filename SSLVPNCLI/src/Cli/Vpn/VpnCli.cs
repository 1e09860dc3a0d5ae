/*
 * Drives VPN actions through the VPN and address book API services and prints the outcome.
 * Connecting loads the entry by its ID, then asks the daemon to connect. If that fails with an SSL
 * certificate validation error, a BRIVAVIK entry can be trusted, either because the bypass flag is
 * set or because the user answers yes. The entry is then cloned with the presented certificate's
 * SHA-256 hash, the connection is retried, and the updated entry is saved back to the address
 * book.
 */
using System.Net;
using SSLVPNCLI.Cli.Utils;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNCLI.Cli.Vpn;

public class VpnCli : IVpnCli
{
    private readonly IVpnApiService _vpnApiService;
    private readonly IAddressBookApiService _addressBookApiService;

    public VpnCli(IVpnApiService vpnApiService, IAddressBookApiService addressBookApiService)
    {
        _vpnApiService = vpnApiService;
        _addressBookApiService = addressBookApiService;
    }

    public async Task GetStatusHandler()
    {
        // The status query is cancelled after two seconds. When the result is null, an empty line
        // is printed.
        using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(2));

        var result = await _vpnApiService.GetStatusAsync(cancellationTokenSource.Token);
        Console.WriteLine(result?.Status.ToString());
    }

    public async Task CloseHandler()
    {
        using var result = await _vpnApiService.DisconnectAsync();
        await ProcessResponse.Process(result, "Disconnected");
    }

    public async Task ConnectHandler(string? password, int id, bool bypassTrustedCertificate)
    {
        var entry = await _addressBookApiService.GetAddressBookEntry(id, password);
        if (entry is null)
        {
            Console.WriteLine("Entry not found");
            return;
        }

        // The result is null when the connect succeeded, because Process returns null for a
        // success that has a message.
        var exception = await ConnectAndProcessResponse(entry, password);
        if (exception is { Error: TechnicalError.SSLCertValidation })
        {
            await HandleCertValidation(entry, exception, password, bypassTrustedCertificate);
        }
    }

    private async Task<MeshTechnicalException?> ConnectAndProcessResponse(IAddressBookEntry entry, string? password = null)
    {
        using var response = await _vpnApiService.ConnectAsync(entry, password);
        return await ProcessResponse.Process(response, "Connected");
    }

    /// <summary>
    /// Certificate pinning applies only to BRIVAVIK entries. The trust question is skipped when the
    /// bypass flag is set.
    /// </summary>
    private async Task HandleCertValidation(IAddressBookEntry entry, MeshTechnicalException exception, string? password, bool bypassTrustedCertificate)
    {
        if (entry is not BrivavikEntry brivavikEntry)
        {
            Console.WriteLine("Only BRIVAVIK entries can have certificate validation");
            return;
        }

        // The hash belongs to the first certificate in the chain that the daemon reported. It is
        // null if the chain is empty.
        var certHash = ProcessResponse.ExtractCertHashFromException(exception);

        // The || short-circuits, so the prompt is never shown when the bypass flag is true.
        var trust = bypassTrustedCertificate || await PromptUserForCertificateTrust(certHash);
        if (trust)
        {
            await TrustCertificateAndReconnect(brivavikEntry, certHash, password);
        }
    }

    private static Task<bool> PromptUserForCertificateTrust(string? certHash)
    {
        Console.WriteLine($"The remote certificate is not valid. Sha256 hash is {certHash}\nDo you want to trust it anyway? (y/n)");
        var input = Console.ReadLine();
        Console.WriteLine();
        // Only a line that is exactly "y" or "Y" counts as trust. Any other text, or null at the
        // end of input, declines.
        return Task.FromResult(input is "y" or "Y");
    }

    private async Task TrustCertificateAndReconnect(BrivavikEntry entry, string? certHash, string? password)
    {
        // The pinned hash is set on a clone, and the same clone is both used to reconnect and
        // saved.
        var validatedEntry = (BrivavikEntry)entry.Clone();
        validatedEntry.CertHash = certHash;
        var exception = await ConnectAndProcessResponse(validatedEntry, password);
        // When the retry is rejected with 422 Unprocessable Entity, the entry is stored first and
        // the connect is tried once more.
        if (exception?.StatusCode == HttpStatusCode.UnprocessableEntity)
        {
            await _addressBookApiService.UpdateAddressBookEntry(validatedEntry, password);
            await ConnectAndProcessResponse(validatedEntry, password);
        }

        // Update the entry in the address book
        await _addressBookApiService.UpdateAddressBookEntry(validatedEntry, password);
    }
}
