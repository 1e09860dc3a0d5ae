namespace SSLVPNCommon.Models;

/// <summary>
/// A gateway certificate the service could not trust: the reason and the certificate chain (DER),
/// the server's own certificate first.
/// </summary>
public class CertificateError
{
    public string Message { get; set; } = string.Empty;

    public List<byte[]> CertificateChain { get; set; } = [];
}
