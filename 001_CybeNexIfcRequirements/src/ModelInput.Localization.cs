/*
 * Picks one of three interface languages, pl, de or en, and translates message keys through string
 * tables loaded once from embedded XML resources. Load runs in a static field initializer, so a
 * missing or incomplete table surfaces as a TypeInitializationException on first use of L. T looks
 * a key up for the current Language, then tries prefix keys, and otherwise returns the key
 * unchanged; F formats the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CybeNex.IfcRequirements
{
    internal static class L
    {
        internal static string Language { get; private set; } = "en";
        private static readonly Dictionary<string, Dictionary<string, string>> resources = Load();

        internal static string HelpUrl => "https://docs.example/modelinput-help/" + Language + ".html";

        internal static void Configure(string revitLanguage)
        {
            string value = (revitLanguage ?? "").ToLowerInvariant();
            // Accepts a code or any name containing the language, e.g. "Polish" gives pl; null,
            // empty or any other value gives en.
            Language = value == "pl" || value.Contains("polish") ? "pl" : value == "de" || value.Contains("german") ? "de" : "en";
        }

        private static Dictionary<string, Dictionary<string, string>> Load()
        {
            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            foreach (string language in new[] { "pl", "en", "de" })
            {
                using (Stream stream = typeof(L).Assembly.GetManifestResourceStream("ModelInput.Strings." + language + ".xml"))
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException("Missing ModelInput language resource: " + language);
                    }
                    // A repeated key attribute within one file makes ToDictionary throw.
                    result[language] = XDocument.Load(stream).Root.Elements("text").ToDictionary(e => (string)e.Attribute("key"), e => e.Value, StringComparer.Ordinal);
                }
            }
            // Every table must have exactly the English key count and contain every English key,
            // so no language can lack a string.
            if (result.Values.Any(table => table.Count != result["en"].Count || result["en"].Keys.Any(key => !table.ContainsKey(key))))
            {
                throw new InvalidOperationException("Incomplete ModelInput language resources.");
            }
            return result;
        }

        internal static string T(string key)
        {
            if (key == null)
            {
                return "";
            }
            Dictionary<string, string> table = resources[Language];
            string exact;
            if (table.TryGetValue(key, out exact))
            {
                return exact;
            }
            // Keys ending in a space act as prefixes, longest first; with an entry "Missing: " and
            // key "Missing: pset", the result is that entry's translation followed by "pset".
            foreach (string prefix in table.Keys.Where(k => k.EndsWith(" ", StringComparison.Ordinal)).OrderByDescending(k => k.Length))
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return table[prefix] + key.Substring(prefix.Length);
                }
            }
            // An untranslated key is shown as is.
            return key;
        }

        internal static string F(string key, params object[] values)
        {
            // Formats with the current culture, so numbers in messages follow the user's settings,
            // not the chosen language.
            return string.Format(CultureInfo.CurrentCulture, T(key), values);
        }
    }
}
