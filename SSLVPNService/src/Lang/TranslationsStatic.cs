/*
 * Exposes the translated messages as static properties that each read from one shared
 * ITranslations instance, which is created from the current UI culture when the class is first
 * initialized.
 */
using System.Globalization;

namespace SSLVPNService.Lang;

using System.CodeDom.Compiler;

#pragma warning disable CS1591, CS0612, NU1503, CA1823

/// <summary>All translations.</summary>
static class TranslationsStatic
{
public static string CertificateError => Instance.CertificateError;
public static string CertificateExpiredError => Instance.CertificateExpiredError;
public static string CertificateKeyUsageNotConform => Instance.CertificateKeyUsageNotConform;
public static string CertificateNameMismatchError => Instance.CertificateNameMismatchError;
public static string CertificateNotRecognizedError => Instance.CertificateNotRecognizedError;
public static string CertificatePartialChainError => Instance.CertificatePartialChainError;

/// <summary>
/// A public writable field, so assigning another implementation changes what every static property
/// returns from then on.
/// </summary>
public static ITranslations Instance = new Translations(CultureInfo.CurrentUICulture);
}
