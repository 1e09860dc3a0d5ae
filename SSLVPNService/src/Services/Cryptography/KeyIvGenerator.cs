/*
 * Derives an AES key and IV from a password and salt with PBKDF2 using HMAC-SHA512 and 10,000
 * iterations, and returns null if derivation throws.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SharedLogging.Abstractions;

namespace SSLVPNService.Services.Cryptography;

public static class KeyIvGenerator
{
    public static IvDefinition? GenerateIv(byte[] salt, string password, Encoding encoding, ILog logger)
    {
        var ivSize = CryptoAlgoHandleWrapper.AesIvSize;
        var passwordArray = encoding.GetBytes(password);
        try
        {
            using var rfc2898DeriveBytes = new Rfc2898DeriveBytes(passwordArray, salt,
                10000, HashAlgorithmName.SHA512);
            // A single derivation gives 32 + ivSize bytes: the first 32 become the key and the
            // next ivSize become the IV.
            var ivData = rfc2898DeriveBytes.GetBytes(32 + ivSize); // key size needed (in our case is 256) + IV size
            return new IvDefinition
            {
                Key = ivData.Take(32).ToArray(),
                Iv = ivData.Skip(32).Take(ivSize).ToArray()
            };
        }
        catch (Exception ex)
        {
            logger.Log(ELogSeverity.Error, ex, "An error occurred in GenerateIv()");
            // For this nullable struct, default is null, which every caller in CryptographyService
            // checks.
            return default;
        }
    }

    public readonly struct IvDefinition
    {
        public byte[] Key { get; init; }
        public byte[] Iv { get; init; }
    }
}
