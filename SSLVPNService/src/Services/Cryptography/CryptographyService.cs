/*
 * Encrypts and decrypts byte buffers held in streams, and single Base64 password strings, with AES
 * in 8-bit CFB mode. A written stream holds the salt marker, an 8-byte random salt, the
 * "!ENCRYPT=" marker, a flag byte of 4, and then the ciphertext of the signature text followed by
 * the buffer. Reading also accepts an older layout that has no marker and no salt and is keyed
 * from the padded password with a fixed IV. Keys and IVs for the salted layout and for passwords
 * come from KeyIvGenerator.GenerateIv. Every cipher call goes through EncryptDecryptWithAesCfb8
 * and ProcessCipher.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNService.Services.Cryptography.Interfaces;

namespace SSLVPNService.Services.Cryptography;

public class CryptographyService : ICryptographyService
{
    /// <summary>
    /// Fixed IV used only when DecryptStreamIntoBuffer reads the older, unsalted layout.
    /// </summary>
    private static readonly byte[] AddressBookRijndaelIv = new byte[]
        { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF, 0x00 };

    /// <summary>
    /// The salt length equals the marker length, 8 bytes, and the salt is stored raw right after
    /// the marker.
    /// </summary>
    private static readonly int SaltSize = PrefixSalt.Length;

    private static readonly Encoding Encoding = Encoding.UTF8;

    private const string EncryptedSignature = "!ENCRYPT=";

    private const string PrefixSalt = "Salted__";

    private readonly ILog _logger;

    public CryptographyService(INamedLoggerProvider loggerProvider)
    {
        _logger = loggerProvider.GetLogger(nameof(CryptographyService));
        _logger.LogDebugDump("Created.");
    }

    /// <summary>
    /// Returns the plaintext that follows the signature. It returns null if key derivation fails,
    /// if the marker is absent, or if the decrypted signature differs from signature (compared
    /// ignoring case), which is also what a wrong password produces. Disposing the BinaryReader
    /// closes data.
    /// </summary>
    public byte[]? DecryptStreamIntoBuffer(Stream data, string password, string signature)
    {
        using var reader = new BinaryReader(data);

        // new file format has "Salted__" prefix
        var prefix = Encoding.GetString(reader.ReadBytes(PrefixSalt.Length));
        byte[] key;
        byte[] iv;
        if (prefix.StartsWith(PrefixSalt))
        {
            var salt = reader.ReadBytes(SaltSize);
            var ivDef = KeyIvGenerator.GenerateIv(salt, password, Encoding, _logger);
            if (ivDef == null)
            {
                return null;
            }

            key = ivDef.Value.Key;
            iv = ivDef.Value.Iv;
        }
        else
        {
            // The older layout pads the password with 'ÿ' and cuts it to 16 characters, so "abc"
            // becomes "abc" plus 13 'ÿ', which Latin1 encodes as 16 bytes ending in thirteen 0xFF.
            // The stream is then rewound, so it must be seekable.
            string hashKey = password + new string('ÿ', 16);
            hashKey = hashKey.Substring(0, 16);
            key = System.Text.Encoding.Latin1.GetBytes(hashKey);
            iv = AddressBookRijndaelIv;
            // The old format has no salt: its encrypted signature starts at the beginning.
            reader.BaseStream.Seek(-prefix.Length, SeekOrigin.Current);
        }

        var prefixCheck = reader.ReadBytes(EncryptedSignature.Length);
        if (!prefixCheck.SequenceEqual(Encoding.GetBytes(EncryptedSignature)))
        {
            _logger.LogDump(ELogSeverity.Error, "Invalid \"EncryptedSignature\" prefix.");
            return null;
        }
        
        reader.ReadByte(); // always 4

        var encryptedDataWithSignature = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
        var decryptedData = EncryptDecryptWithAesCfb8(encryptedDataWithSignature, key, iv, false);
        // The range throws if the plaintext is shorter than the signature.
        var signatureRead = decryptedData[..signature.Length];
        var signatureText = Encoding.GetString(signatureRead);
        if (!string.Equals(signatureText, signature, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var activeSessionDataBuffer = decryptedData[signature.Length..];
        return activeSessionDataBuffer;
    }

    /// <summary>
    /// Writes the salted layout at the stream's current position with a fresh random salt, and
    /// leaves the stream open. If key derivation fails, nothing is written and the caller gets no
    /// error.
    /// </summary>
    public void EncryptBufferIntoStream(byte[] buffer, Stream data, string password, string signature)
    {
        var salt = GenerateSalt();
        var ivDef = KeyIvGenerator.GenerateIv(salt, password, Encoding, _logger);
        if (ivDef == null)
        {
            return;
        }

        var key = ivDef.Value.Key;
        var iv = ivDef.Value.Iv;
        // The signature is prepended so that a decryptor can recognise the correct password by
        // reading it back.
        var dataWithSignature =
            Encoding.GetBytes(signature).Concat(buffer).ToArray();
        var encryptedData = EncryptDecryptWithAesCfb8(dataWithSignature,
            key, iv, true);
        data.Write(Encoding.GetBytes(PrefixSalt));
        data.Write(salt);
        data.Write(Encoding.GetBytes(EncryptedSignature));
        var encryptedFlag = new byte[] { 4 };
        data.Write(encryptedFlag);
        data.Write(encryptedData);
    }

    /// <summary>
    /// Only the first 16 bytes of key are used, so AES runs with a 128-bit key, and a shorter key
    /// makes Array.Copy throw. The encrypt flag selects the direction.
    /// </summary>
    private static byte[] EncryptDecryptWithAesCfb8(byte[] input, byte[] key, byte[] iv, bool encrypt)
    {
        var aesKey = new byte[16];
        Array.Copy(key, aesKey, 16);
        var cfbBlockCipher = new CfbBlockCipher(new AesEngine(), 8);
        var cipher =
            new PaddedBufferedBlockCipher(cfbBlockCipher, new ZeroBytePadding());
        cipher.Init(encrypt, new ParametersWithIV(new KeyParameter(aesKey), iv));
        return ProcessCipher(cipher, input);
    }

    private static byte[] ProcessCipher(PaddedBufferedBlockCipher cipher, byte[] data)
    {
        // The array is sized by GetOutputSize and returned whole, without trimming to the count
        // that DoFinal returns.
        var outn = new byte[cipher.GetOutputSize(data.Length)];

        var iter = cipher.ProcessBytes(data, 0, data.Length, outn, 0);

        cipher.DoFinal(outn, iter);
        return outn;
    }

    private static byte[] GenerateSalt()
    {
        var salt = new byte[SaltSize];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(salt);
            return salt;
        }
    }
    
    /// <summary>
    /// Looks for the marker at the current position for the older layout, or after the salt marker
    /// and salt. On each normal exit it rewinds to the beginning, not to the starting position.
    /// Null, short or unmarked streams give false, and exceptions are logged and also give false.
    /// </summary>
    public bool IsEncrypted(Stream data)
    {
        try
        {
            if (data == null)
            {
                return false;
            }

            var prefixBuffer = new byte[PrefixSalt.Length];
            if (data.Read(prefixBuffer, 0, prefixBuffer.Length) != prefixBuffer.Length)
            {
                data.Seek(0, SeekOrigin.Begin);
                return false;
            }

            var prefixStr = Encoding.GetString(prefixBuffer);
            if (!prefixStr.Equals(PrefixSalt))
            {
                // The old format, without salt, starts with the encrypted signature itself.
                data.Seek(0, SeekOrigin.Begin);
            }
            else
            {
                data.Seek(SaltSize, SeekOrigin.Current);
            }

            var encryptionBuffer = new byte[EncryptedSignature.Length];
            if (data.Read(encryptionBuffer, 0, encryptionBuffer.Length) != encryptionBuffer.Length)
            {
                data.Seek(0, SeekOrigin.Begin);
                return false;
            }

            var encryptionStr = Encoding.GetString(encryptionBuffer);
            if (!encryptionStr.Equals(EncryptedSignature))
            {
                data.Seek(0, SeekOrigin.Begin);
                return false;
            }

            data.Seek(0, SeekOrigin.Begin);

            return true;
        }
        catch (Exception ex)
        {
            _logger.Log(ELogSeverity.Error, ex, "An error occurred while checking if the file is encrypted");
            return false;
        }
    }

    /// <summary>
    /// Derives the key and IV from the salt's 8 bytes in machine byte order and from the password,
    /// which is encoded as UTF-8 whatever encoding is passed, with null treated as empty. It
    /// decrypts, decodes the result with encoding and drops trailing NUL characters. Invalid Base64
    /// throws FormatException.
    /// </summary>
    private string DecryptPassword(string entryPassword, string password, ulong salt, Encoding encoding)
    {
        var passwordArray = Convert.FromBase64String(entryPassword);
        var ivDef = KeyIvGenerator.GenerateIv(BitConverter.GetBytes(salt), password ?? "", Encoding, _logger);
        if (ivDef == null)
        {
            return string.Empty;
        }

        var key = ivDef.Value.Key;
        var iv = ivDef.Value.Iv;
        var encryptDecryptWithAesCfb8 = EncryptDecryptWithAesCfb8(passwordArray, key, iv, false);
        var toString = encoding.GetString(encryptDecryptWithAesCfb8);
        var str = toString.TrimEnd('\0');
        return str;
    }

    public string DecryptPassword(string entryPassword, string password, ulong salt) =>
        DecryptPassword(entryPassword, password, salt, Encoding);

    /// <summary>
    /// Older address book entries decode their plaintext as UTF-16LE.
    /// </summary>
    public string DecryptPasswordFromOldAddressbook(string entryPassword, string password, ulong salt) =>
        DecryptPassword(entryPassword, password, salt, System.Text.Encoding.Unicode);

    /// <summary>
    /// Mirrors DecryptPassword with UTF-8 plaintext and Base64 output, and returns an empty string
    /// if key derivation fails.
    /// </summary>
    public string EncryptPassword(string entryPassword, string password, ulong salt)
    {
        var ivDef = KeyIvGenerator.GenerateIv(BitConverter.GetBytes(salt), password ?? "", Encoding, _logger);
        if (ivDef == null)
        {
            return string.Empty;
        }

        var key = ivDef.Value.Key;
        var iv = ivDef.Value.Iv;
        var passwordArray = Encoding.GetBytes(entryPassword);
        var encryptDecryptWithAesCfb8 = EncryptDecryptWithAesCfb8(passwordArray, key, iv, true);
        return Convert.ToBase64String(encryptDecryptWithAesCfb8);
    }
}
