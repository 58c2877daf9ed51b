/*
 * Looks up the mod's texts in per-language JSON tables embedded in the assembly; each table is
 * loaded on first use and cached in Tables. T tries the current game language, then English, and
 * otherwise returns the key and warns about it once. TOr does the same lookup but silently returns
 * the caller's fallback. The placeholder overload fills {name} markers after the lookup.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BossRush
{
    /// <summary>
    /// The mod's own texts. Every line the player reads is a T("key") into the
    /// embedded resource BossRush.Text.{language}.json. Placeholders are {name}.
    ///
    /// Lookup is: the player's chosen game language, then en.json,
    /// then the key itself, so a missing translation shows up as the key on screen.
    /// </summary>
    internal static class Loc
    {
        /// <summary>
        /// Keyed by lower-case language code; a missing or unreadable resource is cached as an
        /// empty table, so it is read at most once.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Keys already warned about; HashSet.Add returns false for a repeat, so each key is logged
        /// only once.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>();

        /// <summary>The language the game is set to right now, lower case ("en" if unknown).</summary>
        public static string Language
        {
            get
            {
                try
                {
                    var lang = TeamCherry.Localization.Language.CurrentLanguage();
                    // An undefined enum value, or any exception from the game's call, falls back
                    // to "en"; the lower-cased enum name becomes part of the resource name.
                    return System.Enum.IsDefined(typeof(GlobalEnums.SupportedLanguages), lang)
                        ? lang.ToString().ToLowerInvariant() : "en";
                }
                catch { return "en"; }
            }
        }

        /// <summary>The text for a key, in the player's language.</summary>
        public static string T(string key)
        {
            string lang = Language;
            // An empty string counts as missing and falls through to English.
            if (Table(lang).TryGetValue(key, out var text) && !string.IsNullOrEmpty(text)) return text;
            if (lang != "en" && Table("en").TryGetValue(key, out text) && !string.IsNullOrEmpty(text)) return text;
            if (Missing.Add(key)) Plugin.Log.LogWarning("Boss Rush: no text for '" + key + "'");
            return key;
        }

        /// <summary>Same, with {placeholders} filled in.</summary>
        public static string T(string key, params (string, object)[] args)
        {
            string text = T(key);
            // Each pair replaces every {name} occurrence: with the text "Wave {n}" and the arg
            // ("n", 3) the result is "Wave 3". Values use invariant culture, and markers without
            // an arg stay as they are.
            foreach ((string name, object value) in args)
                text = text.Replace("{" + name + "}", System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            return text;
        }

        /// <summary>The text for a key, or the given fallback if the key is unknown
        /// in both the player's language and English.</summary>
        public static string TOr(string key, string fallback)
        {
            string lang = Language;
            if (Table(lang).TryGetValue(key, out var text) && !string.IsNullOrEmpty(text)) return text;
            if (lang != "en" && Table("en").TryGetValue(key, out text) && !string.IsNullOrEmpty(text)) return text;
            return fallback;
        }

        /// <summary>"On" / "Off", in the player's language.</summary>
        public static string OnOff(bool on) { return T(on ? "common.on" : "common.off"); }

        private static Dictionary<string, string> Table(string lang)
        {
            if (Tables.TryGetValue(lang, out var t)) return t;
            t = new Dictionary<string, string>();
            try
            {
                // the texts are embedded in the assembly
                using (var stream = typeof(Loc).Assembly.GetManifestResourceStream("BossRush.Text." + lang + ".json"))
                {
                    if (stream != null)
                    {
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            var parsed = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                            // Keys starting with "//" are dropped, which lets the JSON carry
                            // comment entries.
                            foreach (var kv in parsed) if (!kv.Key.StartsWith("//")) t[kv.Key] = kv.Value;
                        }
                    }
                }
            }
            catch (System.Exception e) { Plugin.Log.LogError("Boss Rush: couldn't read the " + lang + " texts: " + e.Message); }
            Tables[lang] = t;
            return t;
        }
    }
}
