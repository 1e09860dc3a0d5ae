using System.CommandLine;

namespace SSLVPNCLI.Commands;

/// <summary>
/// Provide common options
/// </summary>
internal static class OptionsFactory
{
    /// <summary>
    /// Factory for the password option
    /// </summary>
    public static Option<string> Password()
    {
        // Options are built fresh on every call, so each command gets its own instances and no
        // option object is shared between commands.
        return new Option<string>("--password", "-p")
        {
            Description = "Provide the address book password directly (not recommended for security reasons)"
        };
    }

    /// <summary>
    /// Factory for the export address book password option
    /// </summary>
    public static Option<string> ExportPassword()
    {
        return new Option<string>("--export-password", "-e")
        {
            Description = "The password to use for the encrypt the exported address book"
        };
    }

    /// <summary>
    /// Factory to request the address book password over stdin
    /// </summary>
    public static Option<bool> PasswordInput()
    {
        // When exporting, two lines are read from stdin in order: the address book password first,
        // then the export password.
        return new Option<bool>("--password-input", "-i")
        {
            Description = "Indicate that the address book password will be provided via stdin. " +
            "If used for export, the first password is the address book one, " +
            "the second is used to encrypt the exported address book. (one per line)"
        };
    }

    /// <summary>
    /// Factory for the trust certificate option
    /// </summary>
    public static Option<bool> TrustCertificate()
    {
        return new Option<bool>("--trust-certificate", "-t")
        {
            Description = "Bypass certificate trust verification"
        };
    }

    /// <summary>
    /// Factory for the otpcode option
    /// </summary>
    public static Option<string> OtpCode()
    {
        // Despite the description, this option takes its value as a string argument on the command
        // line.
        return new Option<string>("--otpcode", "-o")
        {
            Description = "Indicate that the otp code will be provided via stdin"
        };
    }
}
