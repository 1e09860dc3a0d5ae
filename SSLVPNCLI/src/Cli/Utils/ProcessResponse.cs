/*
 * Turns daemon HTTP responses into console output. A success that comes with a message prints that
 * message and returns null. Any other response, including a success with no message, has its body
 * read as a MeshTechnicalException, which is printed and returned so callers can branch on its
 * error. For certificate failures, the exception's message is itself JSON that holds the
 * certificate chain, and the SHA-256 fingerprint is taken from it.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNCommon.Models;
using SSLVPNCommon.Utils.Certificate;

namespace SSLVPNCLI.Cli.Utils;

public static class ProcessResponse
{
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public static async Task<MeshTechnicalException?> Process(HttpResponseMessage response, string? successMessage = null)
    {
        if (response.IsSuccessStatusCode && successMessage is not null)
        {
            Console.WriteLine(successMessage);
            return null;
        }

        var exception = JsonSerializer.Deserialize<MeshTechnicalException>(
            await response.Content.ReadAsStringAsync(), JsonSerializerOptions);

        Console.WriteLine(exception!.Message);

        return exception;
    }
    
    /// <summary>
    /// Parses the message as a CertificateError and builds details for every certificate in the
    /// chain. It returns the SHA-256 fingerprint of the first one, or null when the chain is empty.
    /// </summary>
    public static string? ExtractCertHashFromException(MeshTechnicalException exception) =>
        JsonSerializer.Deserialize<CertificateError>(exception.Message, JsonSerializerOptions)!
            .CertificateChain
            .Select(x =>
            {
                var x509 = new X509Certificate2(x);
                return new CertificateDetails(x509);
            })
            .ToList()
            .FirstOrDefault()?.Fingerprint.Sha256;
}
