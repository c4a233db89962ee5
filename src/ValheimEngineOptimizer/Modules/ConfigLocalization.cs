/*
 * Binds config sections and keys under their English names and remembers Russian, Ukrainian and
 * Spanish variants, so they can be shown in the current language and older values can be carried
 * over. Name registers the variants. ReadLegacy takes a raw snapshot of the file's section/key
 * pairs. Migrate then copies a value from that snapshot into each bound entry that has no line
 * under its English names, and clears the snapshot when it is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public static class ConfigLocalization
    {
        /// <summary>
        /// Maps an English name to its variants in the order English, Russian, Ukrainian, Spanish.
        /// Display and Migrate index into this same order.
        /// </summary>
        private static readonly Dictionary<string, string[]> Names = new Dictionary<string, string[]>();
        /// <summary>
        /// Raw string values from the file, keyed as the section, a newline, then the key.
        /// </summary>
        private static readonly Dictionary<string, string> LegacyValues = new Dictionary<string, string>();

        public static string Name(string english, string russian, string ukrainian, string spanish)
        {
            // Registering the same English name again replaces its earlier variants.
            Names[english] = new[] { english, russian, ukrainian, spanish };
            return english;
        }

        /// <summary>
        /// A name that was never registered is returned unchanged.
        /// </summary>
        public static string Display(string name)
        { return Names.TryGetValue(name, out string[] values) ? LocalizationHelper.T(values[0], values[1], values[2], values[3]) : name; }

        public static void ReadLegacy(ConfigFile config)
        {
            // Cleared first so that values from an earlier read cannot leak into this one.
            LegacyValues.Clear();
            if (!File.Exists(config.ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(config.ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // A bracketed line starts a new section; key lines that come before any header are
                // stored under the empty section.
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int equal = line.IndexOf('=');
                // The line is split at the first '=' only, so values may contain '=', and a
                // repeated key keeps the last value; for example, "Foo = a=b" under [S] stores
                // "a=b" under "S\nFoo". Lines with no '=' are ignored.
                if (equal >= 0) LegacyValues[section + "\n" + line.Substring(0, equal).Trim()] = line.Substring(equal + 1).Trim();
            }
        }

        public static void Migrate(ConfigFile config, string language = null)
        {
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> setting in config)
            {
                ConfigDefinition definition = setting.Key;
                // An entry already written under its English section and key keeps its own value
                // and is not migrated.
                if (LegacyValues.ContainsKey(definition.Section + "\n" + definition.Key)) continue;
                // An entry is skipped when its section or key was not registered through Name,
                // because there are no variants to look up.
                if (!Names.TryGetValue(definition.Section, out string[] sections) || !Names.TryGetValue(definition.Key, out string[] keys)) continue;
                string currentLanguage = language ?? LocalizationHelper.GetLanguage();
                int start = currentLanguage == "Russian" ? 1 : currentLanguage == "Ukrainian" ? 2 : currentLanguage == "Spanish" ? 3 : 0;
                for (int offset = 0; offset < 4; offset++)
                {
                    // The current language is tried first, then the others in wrapping order; for
                    // Spanish (start 3) the order is 3, 0, 1, 2.
                    int index = (start + offset) % 4;
                    if (!LegacyValues.TryGetValue(sections[index] + "\n" + keys[index], out string value)) continue;
                    try { setting.Value.SetSerializedValue(value); }
                    catch (Exception exception) { UnityEngine.Debug.LogWarning("[VPO Config] Cannot migrate " + definition.Key + ": " + exception.Message); }
                    // The loop stops at the first variant found, even when its value failed to
                    // parse and only a warning was logged.
                    break;
                }
            }
            // The snapshot is emptied, so a later Migrate without a new ReadLegacy changes
            // nothing.
            LegacyValues.Clear();
        }
    }
}
