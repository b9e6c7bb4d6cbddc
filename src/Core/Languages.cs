/*
 * Converts between the Language enum, two-letter codes and display names. NameOf picks one name
 * for a value that has several names. CodesByName maps that name to a code, and NotALanguage
 * together with a capital-letter rule decides which values count as spoken languages. CodeToEnum
 * goes from a code back to a value, falling back to parsing the text as a name and finally to
 * Unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mosaik.Helpers;
using Tesserae;
using static H5.Core.dom;

namespace Mosaik
{
    /// <summary>Names, ISO codes and flags of the languages the NLP pipelines support.</summary>
    public static class Languages
    {
        /// <summary>
        /// The keys are case-insensitive enum names and the values are two-letter codes. CodeToEnum
        /// searches this table by value.
        /// </summary>
        private static readonly Dictionary<string, string> CodesByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["English"] = "en", ["German"] = "de", ["French"] = "fr", ["Spanish"] = "es", ["Italian"] = "it",
            ["Portuguese"] = "pt", ["Dutch"] = "nl", ["Danish"] = "da", ["Swedish"] = "sv", ["Norwegian"] = "no",
            ["Finnish"] = "fi", ["Polish"] = "pl", ["Russian"] = "ru", ["Japanese"] = "ja", ["Chinese"] = "zh",
            ["Korean"] = "ko", ["Arabic"] = "ar", ["Turkish"] = "tr", ["Greek"] = "el", ["Czech"] = "cs",
            ["Hungarian"] = "hu", ["Romanian"] = "ro", ["Ukrainian"] = "uk", ["Hindi"] = "hi", ["Hebrew"] = "he",
            ["Persian"] = "fa", ["Thai"] = "th", ["Vietnamese"] = "vi", ["Indonesian"] = "id", ["Bulgarian"] = "bg",
            ["Croatian"] = "hr", ["Slovak"] = "sk", ["Slovenian"] = "sl", ["Serbian"] = "sr", ["Lithuanian"] = "lt",
            ["Latvian"] = "lv", ["Estonian"] = "et", ["Catalan"] = "ca", ["Icelandic"] = "is", ["Irish"] = "ga",
        };

        /// <summary>Values that are no spoken language (Any, Unknown, NotSet, code languages…).</summary>
        private static readonly HashSet<string> NotALanguage = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Any", "Unknown", "NotSet", "Unspecified", "Default", "CSharp", "Json", "None",
        };

        /// <summary>
        /// Enum.GetValues returns one entry per name, so alias names repeat a value. Distinct
        /// leaves one entry per value before the filter.
        /// </summary>
        public static Language[] SupportedLanguages => ((Language[])Enum.GetValues(typeof(Language)))
            .Distinct()
            .Where(l => IsSpokenLanguage(NameOf(l)))
            .ToArray();

        /// <summary>The full name of the value: the enum has short aliases (eng = English), and ToString may pick either.</summary>
        private static string NameOf(Language language)
        {
            // Collects every enum name that has this value.
            var names = Enum.GetNames(typeof(Language)).Where(n => Enum.Parse<Language>(n).Equals(language)).ToArray();
            // A name listed in CodesByName is preferred, then the longest one. For example, if
            // "eng" and "English" share a value, "English" is chosen. A value with no defined name
            // falls back to ToString.
            return names.Length == 0 ? language.ToString() : names.OrderByDescending(n => CodesByName.ContainsKey(n)).ThenByDescending(n => n.Length).First();
        }

        public static Language CodeToEnum(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return ParseOrUnknown("Unknown");
            }

            var trimmed = code.Trim();

            // The table is searched by code, ignoring case. For example, "DE" finds German, which
            // is then parsed as an enum name. An unknown code is tried as an enum name itself, and
            // then falls back to Unknown.
            foreach (var kv in CodesByName)
            {
                if (string.Equals(kv.Value, trimmed, StringComparison.OrdinalIgnoreCase) && Enum.TryParse<Language>(kv.Key, true, out var byCode))
                {
                    return byCode;
                }
            }

            return ParseOrUnknown(trimmed);
        }

        public static Language CodeToEnum(object code) => code is Language l ? l : CodeToEnum(code?.ToString());

        public static string EnumToCode(Language language)
        {
            var name = NameOf(language);
            // A name that is not in the table falls back to its own lower-cased form.
            return CodesByName.TryGetValue(name, out var code) ? code : name.ToLowerInvariant();
        }

        /// <summary>
        /// The DTO value is matched to Language by name, ignoring case. Otherwise its own
        /// lower-cased name is returned.
        /// </summary>
        public static string EnumToCode(Schema.LanguageDTO language) => Enum.TryParse<Language>(language.ToString(), true, out var l) ? EnumToCode(l) : language.ToString().ToLowerInvariant();

        public static string GetDisplayName(Language language) => StringHelpers.InsertSpaceBeforeUpperCase(NameOf(language));

        /// <summary>The language's flag: a small badge with its code.</summary>
        public static HTMLElement GetFlag(Language language)
        {
            var badge = document.createElement("span");
            badge.setAttribute("title", GetDisplayName(language));
            // The badge shows the upper-cased code, for example "DE" for German, and the display
            // name as its title.
            badge.textContent = EnumToCode(language).ToUpperInvariant();
            return badge;
        }

        public static IComponent GetFlagComponent(Language language) => Tesserae.UI.Raw(GetFlag(language));

        /// <summary>
        /// Requires a leading capital letter, so lower-case alias names are excluded, along with
        /// the listed non-languages.
        /// </summary>
        private static bool IsSpokenLanguage(string name) => name.Length > 0 && char.IsUpper(name[0]) && !NotALanguage.Contains(name);

        private static Language ParseOrUnknown(string name)
        {
            if (Enum.TryParse<Language>(name, true, out var parsed))
            {
                return parsed;
            }

            // If the enum defines no Unknown, the default enum value is returned instead.
            return Enum.TryParse<Language>("Unknown", out var unknown) ? unknown : default;
        }
    }
}
