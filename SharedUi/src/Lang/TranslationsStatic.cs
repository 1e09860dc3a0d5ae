/*
 * Exposes the sixteen translated strings as static properties that forward to a shared
 * ITranslations instance. By default that instance is a Translations built from the UI culture
 * current when the static field is initialized, so later changes to CultureInfo.CurrentUICulture
 * do not change the returned text. Instance is a public, writable field and every getter reads it
 * on each call, so assigning another implementation switches all properties at once.
 */
using System.Globalization;

namespace SharedUi.Lang
{
    // HACK: we're writing the static strings class "by hand" instead of relying on generation because it allows for better tracking in Git and code-review as well as working in projects that don't have SGs plugged in.
    internal static class TranslationsStatic
    {
        public static string Copy
        {
            get { return Instance.Copy; }
        }

        public static string Cut
        {
            get { return Instance.Cut; }
        }

        public static string Medium
        {
            get { return Instance.Medium; }
        }

        public static string Paste
        {
            get { return Instance.Paste; }
        }

        /// <summary>
        /// The _One and _Other pairs hold singular and plural forms, such as day and days, and
        /// choosing between them is left to the caller.
        /// </summary>
        public static string Shared_DateTime_Days_One
        {
            get { return Instance.Shared_DateTime_Days_One; }
        }

        public static string Shared_DateTime_Days_Other
        {
            get { return Instance.Shared_DateTime_Days_Other; }
        }

        public static string Shared_DateTime_Hours_One
        {
            get { return Instance.Shared_DateTime_Hours_One; }
        }

        public static string Shared_DateTime_Hours_Other
        {
            get { return Instance.Shared_DateTime_Hours_Other; }
        }

        public static string Shared_DateTime_JustNow
        {
            get { return Instance.Shared_DateTime_JustNow; }
        }

        public static string Shared_DateTime_Minutes_One
        {
            get { return Instance.Shared_DateTime_Minutes_One; }
        }

        public static string Shared_DateTime_Minutes_Other
        {
            get { return Instance.Shared_DateTime_Minutes_Other; }
        }

        public static string Shared_DateTime_Never
        {
            get { return Instance.Shared_DateTime_Never; }
        }

        public static string Shared_DateTime_Seconds_Other
        {
            get { return Instance.Shared_DateTime_Seconds_Other; }
        }

        /// <summary>
        /// The returned pattern holds a {0} placeholder, as in "{0} ago" or "il y a {0}", for the
        /// caller to fill.
        /// </summary>
        public static string Shared_DateTime_TimeAgo
        {
            get { return Instance.Shared_DateTime_TimeAgo; }
        }

        public static string Strong
        {
            get { return Instance.Strong; }
        }

        public static string Weak
        {
            get { return Instance.Weak; }
        }

        /// <summary>
        /// The instance of <see cref="ITranslations" /> to use.
        /// </summary>
        public static ITranslations Instance = new Translations(CultureInfo.CurrentUICulture);
    }

}
