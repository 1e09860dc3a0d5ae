using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace SSLVPNFrontend.Utils;

public static class NavigatorHelper
{
    /// <summary>
    /// Holds the verifier from the latest call. Each call replaces it.
    /// </summary>
    public static string? CodeVerifier { get; private set; }
    
    // The pkce flow works by using two codes, a `codeVerifier` and a `codeChallenge`.
    // The codeVerifier is a secret that is sent to the server on login.
    // The codeChallenge is a SHA256 hash of the codeVerifier
    public static void OpenNavigatorForAuth(string brivavikAddress, ushort brivavikPort)
    {
        CodeVerifier = GenerateCodeVerifier();
        var address = ComputeAddress(brivavikAddress, brivavikPort, GenerateCodeChallenge(CodeVerifier));

        Process.Start(new ProcessStartInfo
        {
            FileName = address,
            UseShellExecute = true
        });
    }

    private static string ComputeAddress(string brivavikAddress, ushort brivavikPort, string codeChallenge)
    {
        if (brivavikPort != 443)
        {
            return $"https://{brivavikAddress}:{brivavikPort}/auth/sslvpn.html?code_challenge={codeChallenge}";
        }
     
        return "https://" + brivavikAddress + "/auth/sslvpn.html?code_challenge=" + codeChallenge;
    }
    
    private static string GenerateCodeVerifier()
    {
        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[32]; // 256 bits of entropy
        rng.GetBytes(bytes);
        return Base64UrlEncode(bytes);
    }

    private static string GenerateCodeChallenge(string codeVerifier)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(codeVerifier));
        return Base64UrlEncode(bytes);
    }

    private static string Base64UrlEncode(byte[] bytes)
    {
        // Base64url without padding: 32 bytes give 44 Base64 characters ending in one '=', trimmed
        // to 43. Both the verifier and the challenge come out this long.
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
