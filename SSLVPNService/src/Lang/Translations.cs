/*
 * Resolves six localized certificate-error messages once, when an instance is built, by walking a
 * culture fallback chain across static string tables. The constructor gets the chain from a
 * supplied function, by default GetCultureChain. It then fills each property through a local
 * GetString, which asks GetTableForCulture for each culture's table in chain order and takes the
 * first non-null entry at that property's index. Every table lists the messages in the same fixed
 * order, so the index given for a property must match its position in every table.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SSLVPNService.Lang;

using System.CodeDom.Compiler;

#pragma warning disable CS1591, CS0612, NU1503, CA1823

/// <summary>All translations.</summary>
sealed class Translations : ITranslations
{
    /// <summary>The default constructor.</summary>
    /// <param name="culture">The culture to use.</param>
    public Translations(CultureInfo culture)
        : this(culture, GetCultureChain)
    {
    }

    /// <summary>
    /// Takes the chain builder as a delegate so the fallback order can be supplied from outside;
    /// after this constructor runs, the text of every property is fixed.
    /// </summary>
    public Translations(CultureInfo culture, System.Func<CultureInfo, IList<CultureInfo>> getCultureChain)
    {
        // Computed once and captured by the local GetString, so all six lookups share the same
        // fallback order.
        IList<CultureInfo> cultureChain = getCultureChain(culture);
        CertificateError = GetString(nameof(CertificateError), 0);
        CertificateExpiredError = GetString(nameof(CertificateExpiredError), 1);
        CertificateKeyUsageNotConform = GetString(nameof(CertificateKeyUsageNotConform), 2);
        CertificateNameMismatchError = GetString(nameof(CertificateNameMismatchError), 3);
        CertificateNotRecognizedError = GetString(nameof(CertificateNotRecognizedError), 4);
        CertificatePartialChainError = GetString(nameof(CertificatePartialChainError), 5);
        return;

        string GetString(string key, int index)
        {
            // Tries cultures from most specific to least. A culture with no table gives null
            // through the null-conditional index, and the all-null Spanish and German tables also
            // give null, so both fall through to the next culture.
            for (var i = 0; i < cultureChain.Count; i++)
            {
                var cultureTable = GetTableForCulture(cultureChain[i]);
                var value = cultureTable?[index];
                if (value != null)
                    return value;
            }

            // Reached only if no culture in the chain has an entry at this index. With the default
            // chain, which ends at the invariant culture whose table is fully filled, indices 0 to
            // 5 always resolve.
            throw new System.Exception("Could not find translation for key " + key);
        }
    }

    private static IList<CultureInfo> GetCultureChain(CultureInfo startingCulture)
    {
        var cultureEn = new CultureInfo("en");

        // Neutral cultures other than English are sent to English before the invariant culture, so
        // an untranslated neutral culture shows the English text rather than the invariant
        // wording.
        CultureInfo GetParent(CultureInfo culture)
        {
            if (culture == cultureEn || culture.Parent != CultureInfo.InvariantCulture)
                return culture.Parent;

            return cultureEn;
        }

        var chain = new List<CultureInfo>(8) { startingCulture };
        var nextLevel = startingCulture;
        // Example: fr-CA gives fr-CA, then fr, then en (English is inserted because fr's parent is
        // the invariant culture), then the invariant culture, where the loop stops after adding
        // it.
        while (nextLevel != CultureInfo.InvariantCulture)
        {
            nextLevel = GetParent(nextLevel);
            chain.Add(nextLevel);
        }

        return chain;
    }

    /// <summary>
    /// Only the exact names listed match. Specific names such as fr-CA get null here and are
    /// covered by their neutral parent later in the chain.
    /// </summary>
    private static string[]? GetTableForCulture(CultureInfo culture) =>
        culture.Name switch
        {
            "es" => _resourceTable_es,
            "fr" => _resourceTable_fr,
            "" => _resourceTable_invariant,
            "de" => _resourceTable_de,
            "en" => _resourceTable_en,
            _ => null,
        };

    /// <summary>
    /// Allocated with six null entries, so Spanish lookups fall through to the next culture in the
    /// chain.
    /// </summary>
    private static string[] _resourceTable_es = new string[6];
    private static string[] _resourceTable_fr = new string[6]
    {
      "Une erreur est survenue lors de la vérification du certificat présenté par le serveur.",
      "Le certificat présenté par le serveur est expiré.",
      "Les extensions KeyUsage et ExtendedKeyUsage du certificat présenté par le serveur ne sont pas conformes.",
      "Le nom courant du certificat présenté par le serveur ne correspond pas au nom du serveur utilisé pour se connecter.",
      "L'autorité de certification racine du certificat présenté par le serveur n'est pas présente dans le magasin de certificats.",
      "La chaîne de certificats présentée par le serveur est incomplète et ne peut pas être vérifiée"
};
    private static string[] _resourceTable_invariant = new string[6]
    {
      "There was an error during certificate verification",
      "The remote certificate is expired",
      "The remote certificate KeyUsage or ExtendedKeyUsage is not conform",
      "The remote certificate name does not match the remote website",
      "The remote certificate root CA is not validated by the certificate store",
      "The remote certificate chain is incomplete and cannot be verified"
};
    /// <summary>
    /// Six null entries, so German lookups fall through to the next culture, English by default.
    /// </summary>
    private static string[] _resourceTable_de = new string[6];
    private static string[] _resourceTable_en = new string[6]
    {
      "An error occurred while checking the certificate that was presented by the server.",
      "The certificate that was presented by the server has expired.",
      "The KeyUsage and ExtendedKeyUsage extensions in the certificate that was presented by the server do not comply with requirements.",
      "The current name of the certificate that was presented by the server does not match the server name used for the connection.",
      "The root certification authority of the certificate that was presented by the server could not be found in the certificate store.",
      "The certificate chain presented by the server is incomplete and cannot be verified."
};

/// <summary>Contains the translation values for: There was an error during certificate verification</summary>
public string CertificateError { get; }
/// <summary>Contains the translation values for: The remote certificate is expired</summary>
public string CertificateExpiredError { get; }
/// <summary>Contains the translation values for: The remote certificate KeyUsage or ExtendedKeyUsage is not conform</summary>
public string CertificateKeyUsageNotConform { get; }
/// <summary>Contains the translation values for: The remote certificate name does not match the remote website</summary>
public string CertificateNameMismatchError { get; }
/// <summary>Contains the translation values for: The remote certificate root CA is not validated by the certificate store</summary>
public string CertificateNotRecognizedError { get; }
/// <summary>Contains the translation values for: The remote certificate chain is incomplete and cannot be verified</summary>
public string CertificatePartialChainError { get; }
}
