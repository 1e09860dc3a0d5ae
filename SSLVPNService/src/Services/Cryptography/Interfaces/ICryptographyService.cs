/*
 * Declares stream encryption of whole address books under a password and signature, a check for
 * encrypted data, and per-entry password encryption salted with a ulong, with separate decryption
 * for the older address book format.
 */
namespace SSLVPNService.Services.Cryptography.Interfaces;

/// <summary>
/// Encrypts address books and the passwords they hold.
/// </summary>
public interface ICryptographyService
{
    byte[]? DecryptStreamIntoBuffer(Stream data, string password, string signature);
    void EncryptBufferIntoStream(byte[] buffer, Stream data, string password, string signature);
    bool IsEncrypted(Stream data);
    string DecryptPassword(string entryPassword, string password, ulong salt);
    string DecryptPasswordFromOldAddressbook(string entryPassword, string password, ulong salt);
    string EncryptPassword(string entryPassword, string password, ulong salt);
}
