/*
 * Keeps the mod's own texts in two tables: EnglishTexts, read by Initialize, and Active, holding
 * the game's current language. Initialize must run first so that the folder is set. Refresh maps
 * the game's language to one of the Languages names and reloads Active only when that name
 * changes, raising Version. Each language comes from a JSON file in the Translations folder or,
 * failing that, from a resource embedded in the assembly. T looks a key up in Active, then in
 * English, then returns the key itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace SteamAD
{
    internal static class Translation
    {
        /// <summary>
        /// These names are also the file and resource names read by ReadLanguage, and the only
        /// results Normalize can return.
        /// </summary>
        internal static readonly string[] Languages = { "English", "German", "French", "Spanish", "Italian", "Japanese", "Korean", "Chinese", "Polish", "Portuguese_Brazilian", "Portuguese_European", "Russian", "Turkish", "Dutch", "Swedish" };

        private static readonly Dictionary<string, string> EnglishTexts = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> Active = new Dictionary<string, string>(StringComparer.Ordinal);

        private static string _folder;
        private static string _loadedLanguage;

        // Raised by Refresh() when the active language really changes, and by Bump().
        internal static int Version;

        internal static void Initialize(string pluginFolder)
        {
            _folder = Path.Combine(pluginFolder ?? "", "Translations");
            bool hasFiles = File.Exists(Path.Combine(_folder, "English.json"));
            if (!hasFiles) Plugin.Warn("The Translations folder was not found next to the DLL (" + _folder + "): the English texts built into the DLL are used.");
            Load(ReadLanguage("English"), EnglishTexts);
            // With _loadedLanguage cleared, Refresh below always loads the language and raises Version,
            // even on a repeated Initialize.
            _loadedLanguage = null;
            Refresh();
        }

        internal static string Current { get { return _loadedLanguage ?? "English"; } }

        // Reads a file's text into the given dictionary.
        internal static void ParseInto(string json, Dictionary<string, string> into) { Load(json, into); }

        // Everything that draws the mod's own text rebuilds its parts when this number changes.
        internal static void Bump() { Version++; }

        // Re-reads the active language's texts when the game's language changes.
        internal static void Refresh()
        {
            string lang = Normalize(GameAccess.SelectedLanguage());
            if (lang == _loadedLanguage) return;
            _loadedLanguage = lang;
            Active.Clear();
            // English leaves Active empty, because T already falls through to EnglishTexts.
            if (!string.Equals(lang, "English", StringComparison.Ordinal)) Load(ReadLanguage(lang), Active);
            Version++;
        }

        internal static bool Has(string key) { return key != null && (Active.ContainsKey(key) || EnglishTexts.ContainsKey(key)); }

        internal static string T(string key)
        {
            if (key == null) return "";
            string s;
            // Example: with German active and a key missing from German.json, the English text is
            // returned; a key unknown to both tables comes back as the key itself, so the key is
            // shown rather than nothing.
            if (!Active.TryGetValue(key, out s) && !EnglishTexts.TryGetValue(key, out s)) return key;
            return s;
        }

        internal static string T(string key, params object[] args)
        {
            string s = T(key);
            // A text whose placeholders do not fit its arguments makes Format throw, and the
            // unformatted text is returned instead; the invariant culture keeps number formatting
            // the same in every language.
            try { return string.Format(CultureInfo.InvariantCulture, s, args); }
            catch { return s; }
        }

        // The game's language id (e.g. "BrazilianPortuguese") reduced to one of our file names.
        private static string Normalize(string language)
        {
            // Worked example: "BrazilianPortuguese" contains both "Portuguese" and "Brazil",
            // giving "Portuguese_Brazilian", while plain "Portuguese" gives "Portuguese_European".
            // Any id containing "Chinese" gives "Chinese", "swedish" matches "Swedish" ignoring
            // case, and an unknown id becomes "English".
            if (string.IsNullOrEmpty(language)) return "English";
            string l = language.Trim();
            if (l.IndexOf("Portuguese", StringComparison.OrdinalIgnoreCase) >= 0)
                return l.IndexOf("Brazil", StringComparison.OrdinalIgnoreCase) >= 0 ? "Portuguese_Brazilian" : "Portuguese_European";
            if (l.IndexOf("Chinese", StringComparison.OrdinalIgnoreCase) >= 0) return "Chinese";
            for (int i = 0; i < Languages.Length; i++) if (string.Equals(Languages[i], l, StringComparison.OrdinalIgnoreCase)) return Languages[i];
            return "English";
        }

        private static string ReadLanguage(string lang)
        {
            // The file next to the DLL wins; only a missing or empty file falls through to the
            // resource "SteamAD.Translations.<lang>.json", and when both are missing null comes
            // back and Load does nothing.
            string text = ReadFile(Path.Combine(_folder ?? "", lang + ".json"));
            if (!string.IsNullOrEmpty(text)) return text;
            try
            {
                using (Stream s = typeof(Translation).Assembly.GetManifestResourceStream("SteamAD.Translations." + lang + ".json"))
                {
                    if (s == null) return null;
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Built-in translation " + lang + " could not be read: " + e.Message);
                return null;
            }
        }

        private static string ReadFile(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null; }
            catch (Exception e) { Plugin.Warn("Could not read " + path + ": " + e.Message); return null; }
        }

        private static void Load(string json, Dictionary<string, string> into)
        {
            // Accepts only a flat object of string keys mapped to string values. It skips
            // whitespace and a byte-order mark, and commas are skipped wherever they appear. A
            // later duplicate key overwrites an earlier one, and the target dictionary is not
            // cleared first.
            if (string.IsNullOrEmpty(json)) return;
            int i = 0;
            try
            {
                Skip(json, ref i);
                if (i >= json.Length || json[i] != '{') return;
                i++;
                while (true)
                {
                    Skip(json, ref i);
                    // Reaching the end or a '}' stops reading quietly, keeping the pairs read so
                    // far.
                    if (i >= json.Length) return;
                    if (json[i] == '}') return;
                    if (json[i] == ',') { i++; continue; }
                    // A non-string key or value, such as a number, makes ReadString throw; the
                    // catch below keeps the pairs read before it and logs a warning.
                    string key = ReadString(json, ref i);
                    Skip(json, ref i);
                    // A missing ':' ends reading without a warning.
                    if (i >= json.Length || json[i] != ':') return;
                    i++;
                    Skip(json, ref i);
                    string value = ReadString(json, ref i);
                    if (key != null && value != null) into[key] = value;
                }
            }
            catch (Exception e) { Plugin.Warn("Invalid translation file: " + e.Message); }
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++;
        }

        private static string ReadString(string s, ref int i)
        {
            // On entry i must sit on the opening quote; on return it points just past the closing
            // quote.
            if (i >= s.Length || s[i] != '"') throw new FormatException("string expected at " + i);
            i++;
            StringBuilder sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) break;
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // Covers \", \\ and \/, and passes any other escaped character through as
                    // itself.
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("unterminated string");
        }
    }
}
