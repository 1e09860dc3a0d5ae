/*
 * Localized message strings for certificate validation errors, exposed as read-only properties.
 */
namespace SSLVPNService.Lang;

public interface ITranslations
{
	string CertificateError { get; }

	string CertificateExpiredError { get; }

	string CertificateKeyUsageNotConform { get; }

	string CertificateNameMismatchError { get; }

	string CertificateNotRecognizedError { get; }

	string CertificatePartialChainError { get; }
}
