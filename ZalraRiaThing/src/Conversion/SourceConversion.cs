using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Thing.Conversion
{
    /// <summary>One value the converter would give the Thing.</summary>
    public readonly struct ImportValue
    {
        public ImportValue(string settingId, string value, string source)
        {
            SettingId = settingId;
            Value = value;
            Source = source;
        }

        public string SettingId { get; }

        public string Value { get; }

        public string Source { get; }
    }

    /// <summary>
    /// What converting the old server's configuration would do, before anything is applied:
    /// imported values plus the notes for anything that needs a human decision.
    /// </summary>
    public sealed class ImportPlan
    {
        internal ImportPlan(IReadOnlyList<ImportValue> values, IReadOnlyList<string> notes)
        {
            Values = values;
            Notes = notes;
        }

        public IReadOnlyList<ImportValue> Values { get; }

        public IReadOnlyList<string> Notes { get; }

        /// <summary>The preview, one line per value and note.</summary>
        public string Report()
        {
            return string.Join(
                "\n",
                new[] { "Source: Valheim_Admin_Tool" }
                    .Concat(Values.Select(v => "Set " + v.SettingId + " = " + v.Value + " (from " + v.Source + ")"))
                    .Concat(Notes.Select(n => "Note: " + n)));
        }
    }

    /// <summary>One `key = value` line of the source mod's configuration, with its section.</summary>
    public readonly struct SourceEntry
    {
        public SourceEntry(string section, string key, string value)
        {
            Section = section;
            Key = key;
            Value = value;
        }

        public string Section { get; }

        public string Key { get; }

        public string Value { get; }
    }

    /// <summary>
    /// Reading the source mod's settings. The file is BepInEx's `[Section]` / `key = value`
    /// layout; comments and malformed lines are skipped rather than fatal, so a stray line
    /// does not stop the rest converting.
    /// </summary>
    public static class SourceConfig
    {
        public static IReadOnlyList<SourceEntry> Parse(string text)
        {
            var entries = new List<SourceEntry>();
            var section = "";
            // Splitting on '\n' and trimming also strips a trailing '\r', so files with Windows
            // line endings parse the same; null text yields no entries.
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                // A header replaces the section for every following line until the next header;
                // lines before any header belong to the empty section.
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                var split = line.IndexOf('=');
                // No '=' or a leading '=' means there is no key, so the line is skipped; only the
                // first '=' splits, so a value may itself contain '='.
                if (split <= 0)
                {
                    continue;
                }

                var key = line.Substring(0, split).Trim();
                if (key.Length == 0)
                {
                    continue;
                }

                entries.Add(new SourceEntry(section, key, line.Substring(split + 1).Trim()));
            }

            return entries;
        }
    }

    /// <summary>
    /// Converting the Valheim_Admin_Tool configuration into Thing settings. Only the hotkeys
    /// that both mods share are imported. Nothing is applied from here: Plan only builds the
    /// preview.
    /// </summary>
    public static class SourceImport
    {
        public const string AdminToolFile = "com.icecub.valheimadmintool.cfg";

        const string HotkeySection = "Hotkeys";

        /// <summary>Source key within [Hotkeys] to Thing setting id.</summary>
        public static IReadOnlyDictionary<string, string> Targets { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "WardOverride", ZalraRia.Thing.Config.ThingSettings.Hotkeys.WardOverride.Id },
            { "RemoveDrops", ZalraRia.Thing.Config.ThingSettings.Hotkeys.RemoveDrops.Id }
        };

        public static ImportPlan Plan(string text)
        {
            var values = new List<ImportValue>();
            var notes = new List<string>();
            var entries = SourceConfig.Parse(text);

            // Section names are compared exactly, including case, so a "[hotkeys]" header imports
            // nothing.
            foreach (var entry in entries.Where(e => e.Section == HotkeySection))
            {
                string target;
                // An empty or None value is "unset", not an instruction to bind nothing.
                if (Targets.TryGetValue(entry.Key, out target) && entry.Value.Length > 0
                    && !string.Equals(entry.Value, "None", StringComparison.OrdinalIgnoreCase))
                {
                    // Source names the origin, for example "[Hotkeys] WardOverride", for the
                    // preview line; duplicate keys each add a value, in file order.
                    values.Add(new ImportValue(target, entry.Value, "[" + HotkeySection + "] " + entry.Key));
                }
            }

            if (entries.Any(e => e.Section == "Automatic resets"))
            {
                notes.Add("[Automatic resets]: dungeon and resource resets belong to Delve; its converter imports them");
            }

            // The menu key is only reported, never imported.
            var menu = entries.FirstOrDefault(e => e.Section == "General" && e.Key == "Toggle menu");
            // SourceEntry is a struct, so FirstOrDefault returns a default entry with a null Key
            // when the line is absent; that null is the not-found test.
            if (menu.Key != null)
            {
                notes.Add("[General] Toggle menu = " + menu.Value + ": not imported; that menu also holds the cheats (Hex), Thing keeps its own Admin Window Key");
            }

            return new ImportPlan(values, notes);
        }
    }
}
