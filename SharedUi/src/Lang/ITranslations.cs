/*
 * Declares the localized strings the UI reads as properties: clipboard actions, strength levels,
 * and relative-time phrases.
 */
namespace SharedUi.Lang;

public interface ITranslations
{
    string Copy { get; }
    string Cut { get; }
    string Medium { get; }
    string Paste { get; }
    /// <summary>
    /// Each _One and _Other pair holds the singular and plural wording, so callers choose one by
    /// count, as in one day versus three days.
    /// </summary>
    string Shared_DateTime_Days_One { get; }
    string Shared_DateTime_Days_Other { get; }
    string Shared_DateTime_Hours_One { get; }
    string Shared_DateTime_Hours_Other { get; }
    string Shared_DateTime_JustNow { get; }
    string Shared_DateTime_Minutes_One { get; }
    string Shared_DateTime_Minutes_Other { get; }
    string Shared_DateTime_Never { get; }
    string Shared_DateTime_Seconds_Other { get; }
    string Shared_DateTime_TimeAgo { get; }
    string Strong { get; }
    string Weak { get; }
}
