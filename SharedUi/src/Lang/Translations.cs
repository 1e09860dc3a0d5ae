/*
 * Resolves sixteen UI strings once, at construction, by walking a list of cultures from most
 * specific to invariant and taking, for each string, the first non-null entry among static
 * per-culture tables. The tables are parallel arrays indexed by position, and GetTableForCulture
 * matches only exact culture names, so a regional culture gets its text through a later, neutral
 * entry in the chain. The default chain places English between a neutral culture and the invariant
 * one, and the second constructor accepts any chain function instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SharedUi.Lang;

/// <summary>
/// A class that implements <see cref="ITranslations" /> with support for fallback
/// cultures.
/// </summary>
internal sealed class Translations : ITranslations
{
    public string Copy { get; }

    public string Cut { get; }

    public string Medium { get; }

    public string Paste { get; }

    public string Shared_DateTime_Days_One { get; }

    public string Shared_DateTime_Days_Other { get; }

    public string Shared_DateTime_Hours_One { get; }

    public string Shared_DateTime_Hours_Other { get; }

    public string Shared_DateTime_JustNow { get; }

    public string Shared_DateTime_Minutes_One { get; }

    public string Shared_DateTime_Minutes_Other { get; }

    public string Shared_DateTime_Never { get; }

    public string Shared_DateTime_Seconds_Other { get; }

    public string Shared_DateTime_TimeAgo { get; }

    public string Strong { get; }

    public string Weak { get; }

    /// <summary>
    /// All tables share one layout: position 0 is Copy through position 15 Weak, matching the
    /// indices the constructor passes to At, so a new string must go at the same position in every
    /// table. Every Spanish entry is null, so Spanish lookups fall through to the next culture.
    /// </summary>
    private static string[] _resourceTable_es = new string[16];

    private static string[] _resourceTable_fr = new[] { "Copier", "Couper", "Moyen", "Coller", "jour", "jours", "heure", "heures", "à l’instant", "minute", "minutes", "jamais", "secondes", "il y a {0}", "Excellent", "Faible" };

    private static string[] _resourceTable_invariant = new[] { "Copy", "Cut", "Medium", "Paste", "day", "days", "hour", "hours", "now", "minute", "minutes", "never", "seconds", "{0} ago", "Strong", "Weak" };

    /// <summary>
    /// English differs from invariant at index 14, so Strong resolves to "Excellent" for any chain
    /// that reaches en before invariant.
    /// </summary>
    private static string[] _resourceTable_en = new[] { "Copy", "Cut", "Medium", "Paste", "day", "days", "hour", "hours", "now", "minute", "minutes", "never", "seconds", "{0} ago", "Excellent", "Weak" };

    /// <summary>
    /// Every entry is null here too: for de-DE the default chain is de-DE, de, en, invariant, so
    /// Copy resolves to the English "Copy".
    /// </summary>
    private static string[] _resourceTable_de = new string[16];
    public Translations(CultureInfo culture) : this(culture, GetCultureChain)
    {
    }

    public Translations(CultureInfo culture, Func<CultureInfo, IList<CultureInfo>> getCultureChain)
    {
        var cultureChain = getCultureChain(culture);

        Copy = At(nameof(Copy), 0);
        Cut = At(nameof(Cut), 1);
        Medium = At(nameof(Medium), 2);
        Paste = At(nameof(Paste), 3);
        Shared_DateTime_Days_One = At(nameof(Shared_DateTime_Days_One), 4);
        Shared_DateTime_Days_Other = At(nameof(Shared_DateTime_Days_Other), 5);
        Shared_DateTime_Hours_One = At(nameof(Shared_DateTime_Hours_One), 6);
        Shared_DateTime_Hours_Other = At(nameof(Shared_DateTime_Hours_Other), 7);
        Shared_DateTime_JustNow = At(nameof(Shared_DateTime_JustNow), 8);
        Shared_DateTime_Minutes_One = At(nameof(Shared_DateTime_Minutes_One), 9);
        Shared_DateTime_Minutes_Other = At(nameof(Shared_DateTime_Minutes_Other), 10);
        Shared_DateTime_Never = At(nameof(Shared_DateTime_Never), 11);
        Shared_DateTime_Seconds_Other = At(nameof(Shared_DateTime_Seconds_Other), 12);
        Shared_DateTime_TimeAgo = At(nameof(Shared_DateTime_TimeAgo), 13);
        Strong = At(nameof(Strong), 14);
        Weak = At(nameof(Weak), 15);

        // The key only feeds the exception message; the index selects the slot in whichever table
        // answers.
        string At(string key, int index)
        {
            for (var c = 0; c < cultureChain.Count; c++)
            {
                // A culture with no table and a null slot in an existing table are both skipped.
                if (GetTableForCulture(cultureChain[c]) is { } resourceTable
                    && resourceTable[index] is { } value)
                {
                    return value;
                }
            }

            // The default chain always ends with the invariant table, whose sixteen entries are
            // all set, so only a custom chain function can lead here.
            throw new Exception($"Could not find translation for key {key}");
        }
    }

    private static IList<CultureInfo> GetCultureChain(CultureInfo startingCulture)
    {
        var cultureEn = new CultureInfo("en");

        var chain = new List<CultureInfo>(capacity: 8) { startingCulture };
        var culture = startingCulture;
        // The loop adds the invariant culture and then stops, so that culture is always the last
        // element, and an invariant starting culture yields a one-element chain.
        while (culture != CultureInfo.InvariantCulture)
        {
            culture = GetParent(culture);
            chain.Add(culture);
        }

        return chain;

        // If there is no region for the culture, CultureInfo.Parent (`culture.Parent`) returns the invariant culture but this is not what we want in this case. For instance, the parent of "fr-CA" is "fr" (ok) but the parent of "fr" is "" (Invariant Language - Invariant Country) whereas we want "fr" to fall back on "en" and not the invariant culture. So here we override this specific case.
        CultureInfo GetParent(CultureInfo culture)
        {
            if (culture != cultureEn && culture.Parent == CultureInfo.InvariantCulture)
                return cultureEn;
            else
                return culture.Parent;
        }
    }

    private static string[]? GetTableForCulture(CultureInfo culture)
    {
        // Matching is on the exact name, so a regional name such as de-DE returns null and its
        // strings come from a later culture.
        return culture.Name switch
        {
            "es" => _resourceTable_es,
            "fr" => _resourceTable_fr,
            "" => _resourceTable_invariant,
            "en" => _resourceTable_en,
            "de" => _resourceTable_de,
            _ => null
        };
    }
}
