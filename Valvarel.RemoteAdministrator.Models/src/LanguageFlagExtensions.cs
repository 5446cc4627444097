/*
 * Extension helpers for the Language enum. They test flag bits and map Language values to and from
 * two-letter culture strings. Any value that does not match falls back to Turkish.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public static class LanguageFlagExtensions
    {
        /// <summary>
        /// True only when every bit of language is also set in self; a zero argument always gives
        /// true.
        /// </summary>
        public static bool HasAll(this Language self, Language language)
        {
            return (self & language) == language;
        }

        /// <summary>
        /// True when at least one bit is shared; a zero argument always gives false.
        /// </summary>
        public static bool HasAny(this Language self, Language language)
        {
            return (self & language) != 0;
        }

        /// <summary>
        /// Only English gives "en". Undefined, Turkish and any combined or unknown value all give
        /// "tr".
        /// </summary>
        public static string GetCulture(this Language self)
        {
            switch (self)
            {
                case Language.English:
                    return "en";
                case Language.Undefined:
                case Language.Turkish:
                default:
                    return "tr";
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive, so "EN", "en-US" or null all give Turkish.
        /// </summary>
        public static Language GetLanguageFromCulture(this string self)
        {
            switch (self)
            {
                case "en":
                    return Language.English;
                case "tr":
                default:
                    return Language.Turkish;
            }
        }
    }
}
