// Stands in for the game's utility and config helpers (Vintagestory.API.Util, Vintagestory.API.Config):
// array append, wildcard matching, translations and chat constants.
using System.Text.RegularExpressions;

namespace Vintagestory.API
{
    /// A mod's modinfo.json.
    public class ModInfo
    {
        public string Type { get; set; }
        public string ModID { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Side { get; set; }
    }
}

namespace Vintagestory.API.Util
{
    public static class ArrayExtensions
    {
        /// A new array with the value added at the end.
        public static T[] Append<T>(this T[] array, T value)
        {
            var result = new T[(array?.Length ?? 0) + 1];
            array?.CopyTo(result, 0);
            result[^1] = value;
            return result;
        }
    }

    public static class WildcardUtil
    {
        /// True when the text matches any of the patterns, where '*' stands for any characters.
        public static bool Match(string[] needles, string haystack)
        {
            foreach (string needle in needles)
            {
                string pattern = "^" + Regex.Escape(needle).Replace("\\*", ".*") + "$";
                if (Regex.IsMatch(haystack, pattern, RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }
    }
}

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public const int GeneralChatGroup = 0;
    }

    /// Translations per language code; keys are "domain:key". A missing key returns the key.
    public static class Lang
    {
        public static string CurrentLanguage { get; set; } = "en";
        static readonly Dictionary<string, Dictionary<string, string>> languages = new();

        public static void Load(string langCode, string key, string value)
        {
            if (!languages.TryGetValue(langCode, out var entries)) languages[langCode] = entries = new();
            entries[key] = value;
        }

        public static void Clear() => languages.Clear();

        public static string Get(string key, params object[] args) => GetL(CurrentLanguage, key, args);

        public static string GetL(string langCode, string key, params object[] args)
        {
            string full = key.Contains(':') ? key : "game:" + key;
            string text = languages.TryGetValue(langCode, out var entries) && entries.TryGetValue(full, out var found) ? found
                : langCode != "en" && languages.TryGetValue("en", out var english) && english.TryGetValue(full, out var fallback) ? fallback
                : key;
            return args.Length > 0 ? string.Format(text, args) : text;
        }
    }
}
