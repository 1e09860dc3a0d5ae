/*
 * Connects the VPN to the address book entry chosen by ID, keeps the tunnel open until the user
 * presses Enter, and handles a server certificate that needs trust. Execute loads the entry, then
 * ConnectAndProcessResponse sends the connect request and, on success, runs the VPN script, polls
 * status and blocks on input. When the reported error is
 * BrivavikCertificateVerificationNeedValidation, the certificate's SHA-256 hash is extracted and,
 * once trusted, used to reconnect with a clone of the entry carrying that hash.
 */
using System.CommandLine;
using SharedLogging.Abstractions;
using SSLVPNCommon.ApiServices.AddressBook;
using SSLVPNCommon.ApiServices.Vpn;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Utils;
using SSLVPNCommon.Utils.Scripts;

namespace SSLVPNCLI.Commands;

internal sealed class ConnectCommand : ICliCommand
{
    private readonly IVpnApiService vpnApiService;
    private readonly IAddressBookApiService addressBookApiService;
    private readonly IConsoleInteraction console;
    private readonly INamedLoggerProvider loggerProvider;

    public ConnectCommand(IVpnApiService vpnApiService, IAddressBookApiService addressBookApiService, IConsoleInteraction console, INamedLoggerProvider loggerProvider)
    {
        this.vpnApiService = vpnApiService;
        this.addressBookApiService = addressBookApiService;
        this.console = console;
        this.loggerProvider = loggerProvider;
    }

    /// <summary>
    /// A password read from stdin replaces any value given with the password option, and it is read
    /// before the entry lookup, which needs it.
    /// </summary>
    public async Task Execute(int entryId, string? addressBookPassword, bool readPasswordFromStdin, string? otpCode, bool trustCertificate)
    {
        if (readPasswordFromStdin)
        {
            addressBookPassword = console.ReadPassword();
        }

        var entry = await addressBookApiService.GetAddressBookEntry(entryId, addressBookPassword);
        if (entry == null)
        {
            console.WriteLine("Entry not found");
            return;
        }

        var exception = await ConnectAndProcessResponse(entry, addressBookPassword, otpCode);

        // Only this error code leads to the certificate flow; a null result, from success or from
        // an unreadable error body, ends the command.
        if (exception is { Error: Error.BrivavikCertificateVerificationNeedValidation })
        {
            await HandleCertificateValidation(entry, exception, addressBookPassword, otpCode, trustCertificate);
        }
    }
    
    /// <summary>
    /// Returns the reported error, or null when the connect succeeded or its error body could not
    /// be parsed.
    /// </summary>
    private async Task<MeshTechnicalException?> ConnectAndProcessResponse(IAddressBookEntry entry, string? addressBookPassword = null, string? otpCode = null)
    {
        // The using disposes the response when the method returns, which on success comes only
        // after the tunnel is closed.
        using var response = await vpnApiService.ConnectAsync(entry, addressBookPassword, otpCode);
 
        if (response.IsSuccessStatusCode)
        {
             await VpnScripts.RetrieveAndExecuteScript(vpnApiService, loggerProvider.GetLogger(nameof(ConnectCommand)));
             
            var exception =  await ProcessResponse.Process(response, console, "Connected");
            
            console.WriteLine("This program must stay open while the VPN tunnel is open.");
            console.WriteLine("Press enter to close the tunnel and exit this program.");
            
            var tokenSource = new CancellationTokenSource();

            // The status poll is started without awaiting it, so this method can go on to block on
            // console input; each round calls GetStatusAsync, waits five seconds, then rechecks
            // the token.
            Task.Factory.StartNew(async () =>
            {
                while (!tokenSource.IsCancellationRequested)
                {
                    await vpnApiService.GetStatusAsync(tokenSource.Token);
                    
                    await Task.Delay(TimeSpan.FromSeconds(5)); // Wait 5s before next check
                }
            }, tokenSource.Token);

            console.ReadLine();
            
            tokenSource.Cancel();
         
            return exception;
        }
        
      // On failure Process prints the server's message and returns the parsed error, so the
      // success text is not shown.
      return  await ProcessResponse.Process(response, console, "Connected");
    }

    private async Task HandleCertificateValidation(IAddressBookEntry entry, MeshTechnicalException exception, string? password, string? otpCode, bool trustCertificate)
    {
        if (entry is not BrivavikEntry brivavikEntry)
        {
            console.WriteLine("Only BRIVAVIK entries can have certificate validation");
            return;
        }

        var certHash = ProcessResponse.ExtractCertificateHashFromException(exception);
        // With trustCertificate set the prompt is skipped; otherwise the user's answer decides
        // whether the reconnect happens at all.
        if (trustCertificate || CommonInteraction.PromptUserForCertificateTrust(console, certHash!))
        {
            await TrustCertificateAndReconnect(brivavikEntry, certHash!, password, otpCode);
        }
    }

    private async Task TrustCertificateAndReconnect(BrivavikEntry entry, string certHash, string? addressBookPassword,
        string? otpCode)
    {
        // The hash is set on the object CloneEntry returns, and that object, not entry, is used
        // for the reconnect and the saves.
        var clonedEntry = (BrivavikEntry)AddressBookEntryHelper.CloneEntry(entry);
        clonedEntry.CertHash = certHash;

        var trustException = await ConnectAndProcessResponse(clonedEntry, addressBookPassword, otpCode);

        // If the retry still reports that the certificate needs validation, the entry with the
        // hash is saved to the address book, connected again, then saved once more.
        if (trustException is { Error: Error.BrivavikCertificateVerificationNeedValidation })
        {
            //entry certificate will be updated because the certificate must be sent all the time along with the token when you call the API
            await addressBookApiService.UpdateAddressBookEntry(clonedEntry, addressBookPassword);

            await ConnectAndProcessResponse(clonedEntry, addressBookPassword, otpCode);

            //Update it again afterward, just in case the connection succeed and the certificate was changed after...
            await addressBookApiService.UpdateAddressBookEntry(clonedEntry, addressBookPassword);
        }
    }

    /// <summary>
    /// Binds the parsed ID argument and the password, stdin, OTP and trust options, in that order,
    /// to Execute's parameters.
    /// </summary>
    public Command CreateCommandForParsing()
    {
        var argumentId = new Argument<int>("id")
        {
            Description = "The ID of the address book entry"
        };
        var optionPassword = OptionsFactory.Password();
        var optionPasswordInput = OptionsFactory.PasswordInput();
        var optionOtpCode = OptionsFactory.OtpCode();
        var optionTrustCertificate = OptionsFactory.TrustCertificate();

        var command = new Command("connect", "Connect to an address book entry by its ID")
        {
            argumentId, optionPassword, optionPasswordInput, optionOtpCode, optionTrustCertificate
        };
        
        // Hidden keeps the command out of help output while it can still be parsed and run.
        command.Hidden = true;
        
        command.SetAction(parseResult => Execute(
            parseResult.GetValue(argumentId),
            parseResult.GetValue(optionPassword),
            parseResult.GetValue(optionPasswordInput),
            parseResult.GetValue(optionOtpCode),
            parseResult.GetValue(optionTrustCertificate)
        ));

        return command;
    }
}
