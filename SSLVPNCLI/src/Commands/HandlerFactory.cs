/*
 * Adapts parsed command values to the address book and VPN CLI services. When the password-input
 * flag is set, the password values given as options are ignored and read from standard input
 * instead. For export, two lines are read: the address book password, then the export password.
 * Listing also turns an unauthorized error into a message that names the current user.
 */
using SSLVPNCLI.Cli.AddressBook;
using SSLVPNCLI.Cli.Vpn;
using SharedFilesLocation;

namespace SSLVPNCLI.Commands;

public class HandlerFactory
{
    private readonly IAddressBookCli _addressBookCli;
    private readonly IVpnCli _vpnCli;

    public HandlerFactory(IAddressBookCli addressBookCli, IVpnCli vpnCli)
    {
        _addressBookCli = addressBookCli;
        _vpnCli = vpnCli;
    }

    public async Task ImportHandler(string password, bool passwordInput, string file)
    {
        if (passwordInput)
        {
            // The value read from standard input replaces the option value. It is null if input
            // ends before any line.
            password = await ReadPassword();
        }

        await _addressBookCli.ImportAddressBookHandler(password, file);
    }

    public async Task ExportHandler(string password, string exportPassword, bool passwordInput, string path)
    {
        if (passwordInput)
        {
            (password, exportPassword) = await ReadPasswords();
        }

        await _addressBookCli.ExportAddressBookHandler(password, exportPassword, path);
    }

    public async Task ConnectHandler(string password, bool passwordInput, bool trustCertificate, int id)
    {
        if (passwordInput)
        {
            password = await ReadPassword();
        }

        await _vpnCli.ConnectHandler(password, id, trustCertificate);
    }

    public async Task DisconnectHandler()
    {
        await _vpnCli.CloseHandler();
    }

    public async Task StatusHandler()
    {
        await _vpnCli.GetStatusHandler();
    }

    public async Task ListHandler(string password, bool passwordInput)
    {
        if (passwordInput)
        {
            password = await ReadPassword();
        }

        try
        {
            var result = await _addressBookCli.GetAddressBookHandler(password);
            // A null table means the address book service found nothing to list.
            if (result is null)
            {
                Console.WriteLine("No address book found");
                return;
            }

            result.Write();
        }
        catch (UnauthorizedAccessException)
        {
            // This is reached when the address book service throws UnauthorizedAccessException,
            // meaning there is no book for this user or the password is wrong.
            Console.WriteLine($"No address book is available for user {User.GetCurrentUsername()}, or the password is incorrect");
        }
    }
    
    public async Task MigrateHandler(string password, bool passwordInput)
    {
        if (passwordInput)
        {
            password = await ReadPassword();
        }

        await _addressBookCli.MigrateAddressBookHandler(password);
    }

    private static async Task<string?> ReadPassword()
    {
        // Disposing the reader also closes the standard input stream, so input is read only once
        // per run.
        var inputStream = Console.OpenStandardInput();
        using var reader = new StreamReader(inputStream);
        return await reader.ReadLineAsync();
    }

    /// <summary>
    /// The loop reads until it has two lines or input ends. A blank or whitespace line becomes null
    /// but still counts. For example, the input "abc", "" gives ("abc", null), and input that ends
    /// after "abc" gives the same pair, because ElementAtOrDefault fills the missing slot with
    /// null.
    /// </summary>
    private static async Task<Tuple<string?, string?>> ReadPasswords()
    {
        var inputStream = Console.OpenStandardInput();
        using var reader = new StreamReader(inputStream);
        var passwords = new List<string>();
        do
        {
            var line = await reader.ReadLineAsync();
            if (line is null) break;
            passwords.Add(!string.IsNullOrWhiteSpace(line) ? line : null);
        } while (passwords.Count != 2);
        return new Tuple<string?, string?>(passwords.ElementAtOrDefault(0), passwords.ElementAtOrDefault(1));
    }
}
