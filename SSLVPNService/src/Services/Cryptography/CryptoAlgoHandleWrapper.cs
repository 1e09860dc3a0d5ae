/*
 * Exposes the AES initialization vector length in bytes, computed from the block size of one
 * shared Aes instance.
 */
using System.Security.Cryptography;
using SharedLogging.Abstractions;
using Tmds.DBus.Protocol;

namespace SSLVPNService.Services.Cryptography;

public static class CryptoAlgoHandleWrapper
{
    private static Aes AesHandle { get; } = Aes.Create();

    public static int AesIvSize { get; } = AesHandle.BlockSize / 8;
}
