/*
 * Turns API responses into console output and parsed errors, and pulls the server certificate's
 * SHA-256 hash from a certificate error.
 */
using System.Text.Json;
using SSLVPNCommon.Extensions;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models;
using SSLVPNCommon.Utils.Certificate;

namespace SSLVPNCLI;

internal static class ProcessResponse
{
    /// <summary>
    /// Property names match regardless of case when JSON is read into MeshTechnicalException and
    /// CertificateError.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new() { PropertyNameCaseInsensitive = true };

    public static async Task<MeshTechnicalException?> Process(HttpResponseMessage response, IConsoleInteraction console, string? successMessage = null)
    {
        // Success prints the success message, if any; only a failure's body is read as an error.
        if (response.IsSuccessStatusCode)
        {
            if (successMessage != null)
                console.WriteLine(successMessage);
            return null;
        }
        
        // Any failure reading or parsing the body, including a JSON null that makes the Message
        // access throw, prints a generic message and returns null.
        try
        {
            var jsonContent = await response.Content.ReadAsStringAsync();
            var exception =
                JsonSerializer.Deserialize<MeshTechnicalException>(jsonContent, JsonSerializerOptions);
            console.WriteLine(exception!.Message);
            return exception;
        }
        catch
        {
            console.WriteLine("Unexpected error occurred");
            return null;
        }
    }

    public static string? ExtractCertificateHashFromException(MeshTechnicalException exception)
    {
        // The error's Message is itself JSON holding the certificate chain; each chain item is
        // loaded as an X509Certificate2 to get its fingerprint.
        var certificateError = JsonSerializer.Deserialize<CertificateError>(exception.Message, JsonSerializerOptions);
        var chain = certificateError!.CertificateChain
            .Select(x => new CertificateDetails(new System.Security.Cryptography.X509Certificates.X509Certificate2(x)))
            .ToList();
        
        // The first certificate's hash is returned; an empty chain gives null.
        return chain.FirstOrDefault()?.Fingerprint.Sha256;
    }
}
