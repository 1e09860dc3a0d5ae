/*
 * Shows the certificate's SHA-256 hash and asks whether to trust it anyway.
 */
namespace SSLVPNCLI;

internal static class CommonInteraction
{
    public static bool PromptUserForCertificateTrust(IConsoleInteraction console, string certHash)
    {
        console.WriteLine("The remote certificate is not valid. Sha256 hash is " + certHash);
        console.WriteLine("Do you want to trust it anyway? (y/n)");
        var readLine = console.ReadLine();
        console.WriteEmptyLine();
        // Only y or Y counts as yes; null or any other answer means no.
        return readLine is "y" or "Y";
    }
}
