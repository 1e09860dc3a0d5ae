namespace SSLVPNCLI;

/// <summary>
/// Error codes returned by the CLI executable when an error occurs.
/// </summary>
internal enum EErrorCodes
{
    /// <summary>
    /// The address book file is not present anymore
    /// </summary>
    FileNotFound = 1,

    /// <summary>
    /// The address book is in an invalid state and unable to process it.
    /// </summary>
    InvalidAddressBook = 2,

    /// <summary>
    /// The address book is encrypted and no password have been provided
    /// </summary>
    EncryptedAddressBook = 3,

    /// <summary>
    /// Code returned when an unknown / unmanaged exception is thrown somewhere
    /// </summary>
    UnknowError = 999
}

/// <summary>
/// The interface to use to list the available commands
/// </summary>
internal interface ICliCommand
{
    /// <summary>
    /// Create a command which can be used for parsing
    /// </summary>
    System.CommandLine.Command CreateCommandForParsing();
}

/// <summary>
/// Interface used to interact with the console in a unit testable way
/// </summary>
internal interface IConsoleInteraction
{
    /// <summary>
    /// Writes an empty line to output
    /// </summary>
    void WriteEmptyLine();

    /// <summary>
    /// Writes some text to console
    /// </summary>
    void WriteLine(string line);

    /// <summary>
    /// Read a text line from input
    /// </summary>
    string ReadLine();

    /// <summary>
    /// Read a password from input
    /// </summary>
    string ReadPassword();
}
