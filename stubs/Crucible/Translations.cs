// Replacement of the maker's Crucible kit: product translations read from embedded JSON objects {"key": "text {0}"} (written from Thing's calls).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CyribexLanguages
    {
        /// <summary>Languages the kit looks for; products ship a file for some of them.</summary>
        public static IReadOnlyList<string> Supported { get; } = new[] { "English" };

        /// <summary>The player's language (English unless the example changes it).</summary>
        public static string Current { get; set; } = "English";
    }

    /// <summary>A product's texts: language name to key/text map, parsed from each language's JSON object.</summary>
    public sealed class ProductTranslations
    {
        public ProductTranslations(string productId, IReadOnlyDictionary<string, string> languageJson)
        {
            ProductId = productId;
            Languages = languageJson.ToDictionary(pair => pair.Key, pair => Json.ParseObject(pair.Value), StringComparer.OrdinalIgnoreCase);
        }

        public string ProductId { get; }
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Languages { get; }
    }

    /// <summary>A registered catalog: current-language lookups with English, then the key, as fallback.</summary>
    public sealed class CyribexTranslations : IDisposable
    {
        static readonly List<CyribexTranslations> registered = new List<CyribexTranslations>();
        readonly string? forcedLanguage;
        IReadOnlyDictionary<string, string> current = new Dictionary<string, string>();
        string language = "";

        CyribexTranslations(ProductTranslations translations, string? forcedLanguage)
        {
            Translations = translations;
            this.forcedLanguage = forcedLanguage;
            Update();
        }

        public ProductTranslations Translations { get; }

        /// <summary>Registers a product's texts; <paramref name="language"/> pins a language, null follows the player's.</summary>
        public static CyribexTranslations Register(BepInPlugin owner, ProductTranslations translations, string? language, ManualLogSource log)
        {
            var catalog = new CyribexTranslations(translations, language);
            registered.RemoveAll(c => c.Translations.ProductId == translations.ProductId);
            registered.Add(catalog);
            log.LogDebug("Translations for " + translations.ProductId + ": " + string.Join(", ",
                translations.Languages.Select(l => l.Key + " (" + l.Value.Count + " keys)")));
            return catalog;
        }

        internal static CyribexTranslations? For(string productId) => registered.FirstOrDefault(c => c.Translations.ProductId == productId);

        public string Text(string key)
        {
            if (current.TryGetValue(key, out string? text)) return text;
            if (Translations.Languages.TryGetValue("English", out var english) && english.TryGetValue(key, out text)) return text;
            return key;
        }

        public string Format(string key, params object[] arguments)
        {
            string text = Text(key);
            try { return string.Format(CultureInfo.InvariantCulture, text, arguments); }
            catch (FormatException) { return text; }
        }

        /// <summary>Follows a change of the player's language.</summary>
        public void Update()
        {
            string wanted = forcedLanguage ?? CyribexLanguages.Current;
            if (wanted == language) return;
            language = wanted;
            current = Translations.Languages.TryGetValue(wanted, out var map) ? map : new Dictionary<string, string>();
        }

        public void Dispose() => registered.Remove(this);
    }

    /// <summary>Reads one flat JSON object whose values are strings.</summary>
    static class Json
    {
        internal static IReadOnlyDictionary<string, string> ParseObject(string text)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            int at = 0;
            Skip(text, ref at);
            Expect(text, ref at, '{');
            Skip(text, ref at);
            if (Peek(text, at) == '}') return map;
            while (true)
            {
                Skip(text, ref at);
                string key = ReadString(text, ref at);
                Skip(text, ref at);
                Expect(text, ref at, ':');
                Skip(text, ref at);
                map[key] = ReadString(text, ref at);
                Skip(text, ref at);
                if (Peek(text, at) == ',') { at++; continue; }
                Expect(text, ref at, '}');
                return map;
            }
        }

        static char Peek(string text, int at) => at < text.Length ? text[at] : '\0';

        static void Skip(string text, ref int at)
        {
            while (at < text.Length && (char.IsWhiteSpace(text[at]) || text[at] == '\uFEFF')) at++;
        }

        static void Expect(string text, ref int at, char wanted)
        {
            if (Peek(text, at) != wanted) throw new FormatException("Expected '" + wanted + "' at " + at + " in translation JSON.");
            at++;
        }

        static string ReadString(string text, ref int at)
        {
            Expect(text, ref at, '"');
            var value = new StringBuilder();
            while (true)
            {
                if (at >= text.Length) throw new FormatException("Unterminated string in translation JSON.");
                char c = text[at++];
                if (c == '"') return value.ToString();
                if (c != '\\') { value.Append(c); continue; }
                char e = Peek(text, at++);
                switch (e)
                {
                    case 'n': value.Append('\n'); break;
                    case 'r': value.Append('\r'); break;
                    case 't': value.Append('\t'); break;
                    case 'b': value.Append('\b'); break;
                    case 'f': value.Append('\f'); break;
                    case 'u':
                        value.Append((char)int.Parse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        at += 4;
                        break;
                    default: value.Append(e); break;
                }
            }
        }
    }
}
