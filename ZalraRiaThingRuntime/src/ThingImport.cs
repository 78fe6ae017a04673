/*
 * Registers one conversion with Crucible when constructed and keeps the returned handle until
 * Dispose. Crucible calls the availability check, then Preview to build and report an import plan
 * from the other tool's config file, then Apply with that plan. Apply writes each importable
 * hotkey through ThingConfig.Shortcut and appends the source name to the hidden marker entry. The
 * availability check reads that marker, so it turns false once an apply has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Thing.Conversion;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Integration;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Thing.Runtime {

    /// <summary>
    /// Offers the hotkeys of another admin tool stepping aside through
    /// Crucible's conversion assistant: the backup is mandatory, and the
    /// marker keeps a second run from offering the same hotkeys twice.
    /// </summary>
    public sealed class ThingImport : IDisposable {
        private readonly ConfigFile config;
        private readonly ThingConfig settings;
        private readonly CyribexLog log;
        private readonly ConfigEntry<string> marker;
        private readonly IDisposable registration;
        private bool disposed;
        public const string Section = "Import";
        private const string SourceName = "Valheim_Admin_Tool";

        public ThingImport(ConfigFile config, ThingConfig settings, CyribexLog log) {
            this.config = config;
            this.settings = settings;
            this.log = log;
            // Holds a comma-separated list of imported source names, stored in the same config
            // file as the settings.
            marker = CyribexConfig.BindHidden(config, Section, "Imported Sources", "",
                "Managed by Thing: sources already imported.");
            ModuleSource source = ModuleStepAside.AdminTool;
            registration = CyribexConversion.Register(new ConversionRegistration("thing.valheimadmintool",
                "com.cyribex.thing", source.Guid, source.Name,
                delegate {
                    // Offered only while not disposed, the source file exists, the source is not
                    // in the marker, and the headless mode allows UI.
                    return !disposed && File.Exists(SourcePath)
                        && !Imported && CyribexHeadless.AllowsUi;
                },
                delegate() { return Preview(); },
                delegate(object document, IReadOnlyDictionary<string, string> resolutions, bool backup) {
                    // The document must be the ImportPlan that Preview returned; any other object
                    // throws before the backup is taken.
                    return Apply(document as ImportPlan ?? throw new ArgumentException("Wrong Thing import preview."), backup);
                }));
        }

        private static string SourcePath {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, SourceImport.AdminToolFile); }
        }

        private bool Imported {
            // An empty marker splits to a single empty string, so nothing counts as imported.
            get { return marker.Value.Split(',').Contains(SourceName); }
        }

        public ImportPlan Preview() {
            // Any failure reading the source file propagates to the caller.
            ImportPlan plan = SourceImport.Plan(File.ReadAllText(SourcePath));
            string path = Path.Combine(ThingPaths.DataFolder, "import-valheimadmintool.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each preview overwrites the report written by the previous one.
            File.WriteAllText(path, plan.Report());
            log.Info("Import preview for " + SourceName + ": " + plan.Values.Count.ToString()
                + " hotkeys, " + plan.Notes.Count.ToString() + " notes (" + path + ").");
            return plan;
        }

        private object Apply(ImportPlan plan, bool backup) {
            // Throws before the backup or any setting change, so a refused apply leaves the file
            // untouched.
            if (!backup) { throw new InvalidOperationException("Thing import requires a backup."); }
            CyribexConversion.Target(config).Backup();
            bool save = config.SaveOnConfigSet;
            // Saving is held back so the changes are written once by the Save after the loop; the
            // finally restores the flag even if the loop throws.
            config.SaveOnConfigSet = false;
            int applied = 0;
            try {
                foreach (ImportValue value in plan.Values) {
                    ThingSetting<string> setting = ThingSettings.Find(value.SettingId) as ThingSetting<string>;
                    // Ids that are unknown, not string settings, or not hotkeys are skipped
                    // without a warning and are not counted.
                    if (setting == null || !setting.Hotkey) { continue; }
                    try {
                        // A value that fails to parse is logged and skipped, so one bad hotkey
                        // does not stop the rest.
                        settings.Shortcut(setting).Value = KeyboardShortcut.Deserialize(value.Value);
                        applied++;
                    } catch (Exception e) {
                        log.Warning("Import skipped " + value.SettingId + ": " + e.GetType().Name);
                    }
                }
                // Example: marker "" becomes "Valheim_Admin_Tool", and "A" becomes
                // "A,Valheim_Admin_Tool"; Distinct stops a repeat. The marker is set even when no
                // hotkey was applied.
                marker.Value = string.Join(",", marker.Value.Split(',').Where(
                    delegate(string p) { return p.Length > 0; }).Append(SourceName).Distinct().ToArray());
            } finally { config.SaveOnConfigSet = save; }
            config.Save();
            string reported = ThingText.Format("import_done", applied, SourceName);
            log.Info(reported);
            return reported;
        }

        public void Dispose() {
            // A second call does nothing, and the disposed flag also makes the availability check
            // false.
            if (disposed) { return; }
            disposed = true;
            registration.Dispose();
        }
    }
}
