using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SSLVPNCommon.Utils.Certificate;

/// <summary>
/// What is shown of a certificate: subject, issuer, validity and fingerprints (upper-case hex,
/// the form the service pins).
/// </summary>
public class CertificateDetails
{
    public class Fingerprints
    {
        public string Sha256 { get; init; }

        public string Sha1 { get; init; }
    }

    public string Subject { get; }

    public string Issuer { get; }

    public DateTime NotBefore { get; }

    public DateTime NotAfter { get; }

    public Fingerprints Fingerprint { get; }

    public CertificateDetails(X509Certificate2 certificate)
    {
        Subject = certificate.Subject;
        Issuer = certificate.Issuer;
        NotBefore = certificate.NotBefore;
        NotAfter = certificate.NotAfter;
        Fingerprint = new Fingerprints
        {
            Sha256 = certificate.GetCertHashString(HashAlgorithmName.SHA256),
            Sha1 = certificate.GetCertHashString(HashAlgorithmName.SHA1),
        };
    }
}
