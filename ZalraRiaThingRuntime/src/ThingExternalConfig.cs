/*
 * Finds out, through reflection over every loaded assembly, which ServerSync or
 * ConditionalConfigSync registry claims each BepInEx config entry, and decides whether the server
 * may edit it. BeginRequest rebuilds the shared owners, ambiguous and scanFailed state, and
 * Inspect reads that state to classify an entry. The classification is Jotunn, NativeBound, one of
 * the two sync registries, or unknown, together with allowed and hidden flags. Apply runs scan,
 * inspect, write and scan again, and accepts the write only if the classification stays the same.
 * Inspect must follow a BeginRequest, because scanFailed starts true and Reset sets it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using ZalraRia.Thing.Runtime.ConfigEditing;
namespace ZalraRia.Thing.Runtime
{
    internal static class ThingExternalConfig
    {
        /// <summary>
        /// Covers instance and static, public and non-public members, for the reflective Jotunn
        /// method lookups.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic |
            BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// Entry to its single claiming registry and data object, rebuilt by each BeginRequest.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, Owner> owners =
            new Dictionary<ConfigEntryBase, Owner>();
        /// <summary>
        /// Entries claimed by more than one registry or data object; these are excluded from owners
        /// and hidden by Inspect.
        /// </summary>
        private static readonly HashSet<ConfigEntryBase> ambiguous = new HashSet<ConfigEntryBase>();
        private static bool scanFailed = true;
        /// <summary>
        /// Uses the runtime reference hash rather than any overridden hash, so Stamp reflects
        /// object identity; null becomes "-".
        /// </summary>
        private static string Identity(object value) => value == null ? "-" :
            System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Authority requires the Crucible session to be ready and authoritative, the current
        /// server authority flag, and a running ZNet server.
        /// </summary>
        private static bool Authority => CruciblePlugin.IsReady && CruciblePlugin.Session.AuthorityReady &&
            ThingServer.CurrentAuthority && ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// A Type target reads static members with a null instance; any other target reads from
        /// that object. Each class level is searched with DeclaredOnly, so private members of base
        /// classes are found, and a property wins over a field on the same level. Returns null both
        /// when nothing matches and when the value is null.
        /// </summary>
        internal static object Read(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            object instance = target is Type ? null : target;
            for (Type cursor = type; cursor != null; cursor = cursor.BaseType)
            {
                PropertyInfo property = cursor.GetProperty(name, BindingFlags.Instance |
                    BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Public |
                    BindingFlags.Static);
                if (property != null) return property.GetValue(instance);
                FieldInfo field = cursor.GetField(name, BindingFlags.Instance | BindingFlags.DeclaredOnly |
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (field != null) return field.GetValue(instance);
            }
            return null;
        }

        /// <summary>
        /// Takes one more than max so that overflow is detected without enumerating the rest. With
        /// max 4096, 4096 items pass and 4097 throw.
        /// </summary>
        private static object[] Bounded(IEnumerable sequence, int max)
        {
            object[] values = sequence.Cast<object>().Take(max + 1).ToArray();
            if (values.Length > max) throw new InvalidOperationException("ConfigRegistryBound");
            return values;
        }

        /// <summary>
        /// Re-verifies a cached owner by reference: the data still points at this entry, the system
        /// is still in its type's static configSyncs, and the data is still in the system's
        /// allConfigs.
        /// </summary>
        private static bool CurrentOwner(Owner owner, ConfigEntryBase entry)
        {
            if (Read(owner.Data, "BaseConfig") != (object)entry ||
                !(Read(owner.System.GetType(), "configSyncs") is IEnumerable systems) ||
                !Bounded(systems, 4096).Any(value => value == owner.System) ||
                !(Read(owner.System, "allConfigs") is IEnumerable configs)) return false;
            return Bounded(configs, 10000).Any(value => value == owner.Data);
        }

        /// <summary>
        /// Requires a live owner whose IsSourceOfTruth reads true. It then calls the registry's
        /// one-argument bool writability check, named by registry kind, starting from the most
        /// derived class. If one class level has several matching methods, SingleOrDefault throws,
        /// and Inspect's catch then hides the entry.
        /// </summary>
        private static bool Writable(Owner owner, ConfigEntryBase entry)
        {
            if (!CurrentOwner(owner, entry) || !(Read(owner.System, "IsSourceOfTruth") is bool source) || !source)
                return false;
            string name = owner.Conditional ? "IsWritableConfig" : "isWritableConfig";
            for (Type cursor = owner.System.GetType(); cursor != null; cursor = cursor.BaseType)
            {
                MethodInfo method = cursor.GetMethods(BindingFlags.Instance | BindingFlags.DeclaredOnly |
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).SingleOrDefault(m =>
                        m.Name == name && m.ReturnType == typeof(bool) && m.GetParameters().Length == 1 &&
                        m.GetParameters()[0].ParameterType.IsInstanceOfType(owner.Data));
                if (method != null) return method.Invoke(method.IsStatic ? null : owner.System,
                    new object[] { owner.Data }) is bool result && result;
            }
            return false;
        }
        /// <summary>
        /// Starts each request from empty state. Without authority, the scan is skipped and marked
        /// failed, so Inspect hides everything.
        /// </summary>
        internal static void BeginRequest()
        {
            owners.Clear();
            ambiguous.Clear();
            scanFailed = false;
            if (!Authority)
            {
                scanFailed = true;
                return;
            }
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                if (assemblies.Length > 4096) throw new InvalidOperationException("ConfigAssemblyBound");
                foreach (Assembly assembly in assemblies)
                {
                    foreach (string typeName in new[] { "ServerSync.ConfigSync",
                        "ConditionalConfigSync.ConditionalConfigSync" })
                    {
                        Type registry = assembly.GetType(typeName, false);
                        if (registry == null) continue;
                        // A registry type without a readable configSyncs or allConfigs marks the
                        // scan failed, but the remaining registries are still scanned.
                        if (!(Read(registry, "configSyncs") is IEnumerable syncs)) { scanFailed = true; continue; }
                        foreach (object system in Bounded(syncs, 4096))
                        {
                            if (system == null) continue;
                            if (!(Read(system, "allConfigs") is IEnumerable configs)) { scanFailed = true; continue; }
                            foreach (object data in Bounded(configs, 10000))
                            {
                                if (data == null || !(Read(data, "BaseConfig") is ConfigEntryBase entry) ||
                                    ambiguous.Contains(entry))
                                    continue;
                                // A second claim by a different system or data object removes the
                                // entry and blacklists it. Later claims are skipped, so the entry
                                // stays ambiguous for the rest of this request. A repeat of the
                                // identical pair just overwrites.
                                if (owners.TryGetValue(entry, out Owner previous) &&
                                    (previous.System != system || previous.Data != data))
                                {
                                    owners.Remove(entry);
                                    ambiguous.Add(entry);
                                    continue;
                                }
                                owners[entry] = new Owner { System = system, Data = data,
                                    Conditional = typeName.StartsWith("Conditional", StringComparison.Ordinal) };
                            }
                        }
                    }
                }
            }
            catch { scanFailed = true; }
        }

        internal static void Reset()
        {
            owners.Clear();
            ambiguous.Clear();
            scanFailed = true;
        }

        /// <summary>
        /// Kind defaults to "unknown" with Allowed false. Returned unchanged, these defaults mean
        /// not editable here but not hidden.
        /// </summary>
        internal sealed class Facts
        {
            internal string Kind = "unknown";
            internal bool Allowed;
            internal bool Hidden;
            internal object System;
            internal object Data;
            internal MethodInfo Cache;
            internal MethodInfo Send;
            internal string Stamp => Kind + ":" + Allowed + ":" + Hidden + ":" +
                Identity(System) + ":" + Identity(Data);
        }
        internal static Facts Inspect(ConfigEntryBase entry)
        {
            Facts facts = new Facts();
            // Entries with Cyribex metadata return the default facts, whatever their tags or
            // owners.
            if (!Authority) return new Facts { Hidden = true };
            if (CyribexConfig.TryGetMetadata(entry, out _)) return facts;
            try
            {
                NativeTags tags = NativeTags.Read(entry.Description.Tags);
                if (tags.Errors.Count != 0) return new Facts { Hidden = true };
                bool readOnly = tags.Attributes.ReadOnly == true || tags.Attributes.CharterReadOnly ||
                    tags.Attributes.GenericReadOnly;
                // Tag errors, a failed scan and ambiguous ownership all hide the entry, before any
                // owner-specific check runs.
                if (scanFailed) return new Facts { Hidden = true };
                owners.TryGetValue(entry, out Owner owner);
                if (ambiguous.Contains(entry)) return new Facts { Hidden = true };
                if (owner != null)
                {
                    object attributes = entry.Description.Tags.FirstOrDefault(tag => tag != null &&
                        tag.GetType().Assembly == typeof(Jotunn.Managers.SynchronizationManager).Assembly &&
                        tag.GetType().Name == "ConfigurationManagerAttributes");
                    // An admin-only Jotunn tag on a registry-owned entry hides it when Jotunn
                    // would also manage its file, or when that cannot be determined.
                    if (attributes != null && Read(attributes, "IsAdminOnly") is bool adminOwned && adminOwned)
                    {
                        MethodInfo shouldManage = typeof(Jotunn.Managers.SynchronizationManager).GetMethod(
                            "ShouldManageConfig",
                            Members,
                            null, new[] { typeof(ConfigFile) }, null);
                        if (Jotunn.Managers.SynchronizationManager.Instance == null ||
                            !(shouldManage?.Invoke(Jotunn.Managers.SynchronizationManager.Instance,
                            new object[] { entry.ConfigFile }) is bool jotunnOwned) || jotunnOwned)
                            return new Facts { Hidden = true };
                    }
                    facts.Kind = owner.Conditional ? "ConditionalConfigSync" : "ServerSync";
                    facts.System = owner.System;
                    facts.Data = owner.Data;
                    // A conditional entry counts as visible only when its IsHidden reads as the
                    // bool false; a missing or non-bool value hides it.
                    facts.Hidden = owner.Conditional && !(Read(owner.Data, "IsHidden") is bool hidden && !hidden);
                    facts.Allowed = !readOnly && !facts.Hidden && (!owner.Conditional ||
                        Read(owner.Data, "IsPolicyStateInitialized") is bool ready && ready) &&
                        Writable(owner, entry);
                    // Authority is checked again after the reflective calls above; if it lapsed,
                    // the default facts are returned instead.
                    return !Authority ? new Facts() : facts;
                }
                object adminAttributes = entry.Description.Tags.FirstOrDefault(tag => tag != null &&
                    tag.GetType().Assembly == typeof(Jotunn.Managers.SynchronizationManager).Assembly &&
                    tag.GetType().Name == "ConfigurationManagerAttributes");
                // An entry with no registry owner but admin-only native tags must also carry the
                // Jotunn admin-only attribute, and ShouldManageConfig must return a bool. The
                // result then picks Jotunn or NativeBound; otherwise the default facts are
                // returned.
                if (tags.Attributes.IsAdminOnly == true)
                {
                    if (adminAttributes == null || !(Read(adminAttributes, "IsAdminOnly") is bool managed) || !managed)
                        return facts;
                    Jotunn.Managers.SynchronizationManager synchronization = Jotunn.Managers.SynchronizationManager.Instance;
                    if (synchronization == null ||
                        !(typeof(Jotunn.Managers.SynchronizationManager).GetMethod("ShouldManageConfig",
                        Members,
                        null, new[] { typeof(ConfigFile) }, null)?.Invoke(synchronization, new object[] { entry.ConfigFile }) is bool jotunnManaged))
                        return facts;
                    facts.Kind = jotunnManaged ? "Jotunn" : "NativeBound";
                    facts.System = synchronization;
                    facts.Data = entry;
                    if (jotunnManaged)
                    {
                        facts.Cache = typeof(Jotunn.Managers.SynchronizationManager).GetMethod(
                            "CacheConfigurationValues",
                            Members,
                            null, Type.EmptyTypes, null);
                        facts.Send = typeof(Jotunn.Managers.SynchronizationManager).GetMethod(
                            "SynchronizeChangedConfig",
                            Members,
                            null, Type.EmptyTypes, null);
                        // A Jotunn entry is editable only when both the cache and send methods
                        // were found, because Apply calls both.
                        facts.Allowed = !readOnly && facts.Cache != null && facts.Send != null;
                    }
                    else facts.Allowed = !readOnly;
                    return !Authority ? new Facts() : facts;
                }
                bool nativeBound = entry.Description.Tags.Any(tag => tag != null &&
                    tag.GetType().Name.StartsWith("SyncedConfigEntry", StringComparison.Ordinal));
                bool ownedConfig = Path.GetFileName(entry.ConfigFile.ConfigFilePath)
                    .StartsWith("com.cyribex.", StringComparison.OrdinalIgnoreCase);
                // Entries tagged with a SyncedConfigEntry type, or stored in a file named
                // "com.cyribex.*" (any case), return the default facts. Any other entry becomes
                // NativeBound, with its config file as the system.
                if (nativeBound || ownedConfig) return facts;
                facts.Kind = "NativeBound"; facts.System = entry.ConfigFile; facts.Data = entry;
                facts.Allowed = !readOnly && Authority; return facts;
            }
            catch { return new Facts { Hidden = true }; }
        }
        /// <summary>
        /// Compares kind, system and data by reference, and requires the fresh facts to be allowed
        /// and visible. The first facts' flags are not rechecked here because Apply has already
        /// tested them.
        /// </summary>
        private static bool Same(Facts first, Facts current) => first.Kind == current.Kind &&
            current.Allowed && !current.Hidden && first.System == current.System && first.Data == current.Data;
        /// <summary>
        /// Rescans before each inspection and runs the caller's current check twice, once before
        /// and once after the Jotunn cache call. A mismatch before the write returns false. A
        /// mismatch after the write throws, because the value has already changed. For Jotunn
        /// entries, CacheConfigurationValues runs before the write and SynchronizeChangedConfig
        /// runs only after the final check passes.
        /// </summary>
        internal static bool Apply(ConfigEntryBase entry, Action apply, Func<bool> current)
        {
            BeginRequest();
            Facts inspected = Inspect(entry);
            if (!inspected.Allowed || inspected.Hidden || !current()) return false;
            if (inspected.Kind == "Jotunn") inspected.Cache.Invoke(inspected.System, null);
            BeginRequest();
            if (!Authority || !Same(inspected, Inspect(entry)) || !current()) return false;
            apply();
            BeginRequest();
            if (!Authority || !Same(inspected, Inspect(entry)))
                throw new InvalidOperationException("ConfigOwnerChangedAfterWrite");
            if (inspected.Kind == "Jotunn") inspected.Send.Invoke(inspected.System, null);
            return true;
        }
        private sealed class Owner
        {
            internal object System;
            internal object Data;
            internal bool Conditional;
        }
    }
}
