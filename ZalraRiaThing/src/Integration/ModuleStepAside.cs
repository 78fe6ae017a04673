using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Thing.Integration
{
    /// <summary>BepInEx plugin facts reduced to identity and display name.</summary>
    public readonly struct InstalledPlugin
    {
        public InstalledPlugin(string guid, string name)
        {
            // Null facts become empty strings so Matches can compare without null checks; an empty
            // Guid then matches only a source whose own Guid is empty.
            Guid = guid ?? "";
            Name = name ?? "";
        }

        public string Guid { get; }

        public string Name { get; }
    }

    /// <summary>
    /// One party the merge can step aside for, and the module it takes over.
    /// </summary>
    public sealed class ModuleSource
    {
        internal ModuleSource(
            string guid,
            string name,
            ThingModule module,
            params string[] pluginNames)
        {
            // pluginNames is kept as the array passed, so an empty params list means only the Guid
            // can match.
            Guid = guid;
            Name = name;
            Module = module;
            PluginNames = pluginNames;
        }

        public string Guid { get; }

        /// <summary>Display name of the other plugin.</summary>
        public string Name { get; }

        public ThingModule Module { get; }

        /// <summary>
        /// Further plugin names that count as the same party; matched ignoring case.
        /// </summary>
        public IReadOnlyList<string> PluginNames { get; }

        /// <summary>Lower-case module id.</summary>
        public string ModuleId => Module.ToString().ToLowerInvariant();

        /// <summary>
        /// A plugin counts as this party if its Guid matches exactly, including case, or its
        /// display name matches one of PluginNames ignoring case; the display name is never
        /// compared against Name.
        /// </summary>
        public bool Matches(InstalledPlugin plugin)
        {
            return string.Equals(plugin.Guid, Guid, StringComparison.Ordinal) || PluginNames.Any(
                n => string.Equals(n, plugin.Name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// What the in-game notice tells a player: the merge is standing down for a module and
    /// which plugin it stands down for.
    /// </summary>
    public readonly struct StepAsideNotice
    {
        public StepAsideNotice(ThingModule module, string sourceName, string sourceGuid)
        {
            Module = module;
            SourceName = sourceName;
            SourceGuid = sourceGuid;
        }

        public ThingModule Module { get; }

        public string SourceName { get; }

        public string SourceGuid { get; }

        /// <summary>
        /// Notice keys are registered per module.
        /// </summary>
        public string Key => KeyOf(Module);

        /// <summary>
        /// Lower-casing the enum name gives, for example, WorldTools to "step_aside_worldtools",
        /// which must exist in ThingTextKeys.All.
        /// </summary>
        public static string KeyOf(ThingModule module)
        {
            return "step_aside_" + module.ToString().ToLowerInvariant();
        }
    }

    /// <summary>Which installed plugins the merge stands aside for, and the facts for why.</summary>
    public sealed class ModuleStepAsideDecision
    {
        private readonly HashSet<ThingModule> aside;

        /// <summary>
        /// Present keeps source order while Notices is sorted by module value, so the two lists can
        /// order differently; the set collapses duplicate modules for SteppedAside.
        /// </summary>
        internal ModuleStepAsideDecision(IReadOnlyList<ModuleSource> present)
        {
            Present = present;
            aside = new HashSet<ThingModule>(present.Select(p => p.Module));
            Notices = present.OrderBy(p => p.Module).Select(
                p => new StepAsideNotice(p.Module, p.Name, p.Guid)).ToList();
        }

        /// <summary>Sources it stands aside for, in the order they are listed.</summary>
        public IReadOnlyList<ModuleSource> Present { get; }

        public bool Any => aside.Count > 0;

        /// <summary>
        /// Whether the merge stepped aside for the given module, so it must not register it.
        /// </summary>
        public bool SteppedAside(ThingModule module)
        {
            return aside.Contains(module);
        }

        /// <summary>Whether the admin tool is installed, so the world tools step aside.</summary>
        public bool AdminToolLoaded => SteppedAside(ThingModule.WorldTools);

        public IReadOnlyList<StepAsideNotice> Notices { get; }
    }

    public static class ModuleStepAside
    {
        /// <summary>
        /// installed is read into a list once so each source can test it repeatedly without
        /// enumerating a lazy sequence again; an empty list yields a decision with Any false.
        /// </summary>
        public static ModuleStepAsideDecision Decide(IEnumerable<InstalledPlugin> installed)
        {
            if (installed == null)
            {
                throw new ArgumentNullException(nameof(installed));
            }

            var all = installed.ToList();
            return new ModuleStepAsideDecision(
                Sources.Where(s => all.Any(s.Matches)).ToList());
        }

        /// <summary>
        /// Matches the admin tool by its Guid or by the plugin name "Valheim_Admin_Tool"; it takes
        /// over only the WorldTools module.
        /// </summary>
        public static readonly ModuleSource AdminTool = new ModuleSource(
            "com.icecub.valheimadmintool", "Valheim_Admin_Tool", ThingModule.WorldTools);

        public static IReadOnlyList<ModuleSource> Sources { get; } = Array.AsReadOnly(new[] { AdminTool });
    }
}
