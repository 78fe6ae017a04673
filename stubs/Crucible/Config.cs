// Replacement of the maker's Crucible kit: settings with a scope (local or server-authoritative), their metadata,
// authority decisions, amendments and blocked-option tracking (written from Thing's calls).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Jotunn.Configs;

namespace ZalraRia.Cyribex.Crucible
{
    public enum ConfigScope
    {
        Local,
        ServerAuthoritative
    }

    public enum ConfigVisibility
    {
        Visible,
        Hidden
    }

    /// <summary>Where a setting's effective value comes from.</summary>
    public enum ConfigValueSource
    {
        /// <summary>This side's own file value.</summary>
        Local,
        /// <summary>The server's value, received by this client.</summary>
        AdoptedRemote,
        /// <summary>The kit holds the safe value (product off, or the server's value not received yet).</summary>
        Managed
    }

    public enum ConfigBlockReason
    {
        None,
        ActiveSyncLost,
        ProductDisabled,
        AncestorDisabled
    }

    public enum ConfigAmendRoute
    {
        Local,
        Authority,
        Refused
    }

    public sealed class ConfigDecision
    {
        internal ConfigDecision(bool allowed, ConfigValueSource source, ConfigBlockReason reason)
        {
            Allowed = allowed;
            Source = source;
            Reason = reason;
        }

        /// <summary>This side may change the value.</summary>
        public bool Allowed { get; }
        public ConfigValueSource Source { get; }
        public ConfigBlockReason Reason { get; }
        public override string ToString() => (Allowed ? "allowed" : "blocked") + "/" + Source + "/" + Reason;
    }

    public sealed class ConfigAmendResult
    {
        internal ConfigAmendResult(ConfigAmendRoute route, bool applied)
        {
            Route = route;
            Applied = applied;
        }

        public ConfigAmendRoute Route { get; }
        public bool Applied { get; }
    }

    /// <summary>What the kit knows of an entry bound through it.</summary>
    public sealed class ConfigEntryMetadata
    {
        internal ConfigEntryMetadata(string productId, ConfigScope scope, ConfigVisibility visibility, object? safeValue)
        {
            ProductId = productId;
            Scope = scope;
            Visibility = visibility;
            SafeValue = safeValue;
        }

        public string ProductId { get; }
        public ConfigScope Scope { get; }
        public ConfigVisibility Visibility { get; }
        /// <summary>The value the kit falls back to (the entry's default).</summary>
        public object? SafeValue { get; }
        public ConfigDecision Decision => CyribexAuthority.Decide(ProductId, Scope, true);
    }

    /// <summary>A tag saying when a setting matters, and why not otherwise.</summary>
    public sealed class ConfigDependency
    {
        public ConfigDependency(Func<bool> met, Func<string> explain)
        {
            Met = met;
            Explain = explain;
        }

        public Func<bool> Met { get; }
        public Func<string> Explain { get; }
    }

    public static class CyribexConfig
    {
        static readonly ConditionalWeakTable<ConfigEntryBase, ConfigEntryMetadata> metadata = new ConditionalWeakTable<ConfigEntryBase, ConfigEntryMetadata>();

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T defaultValue, string description,
            ConfigScope scope, AcceptableValueBase? acceptable = null) =>
            Bind(file, section, key, defaultValue, new ConfigDescription(description, acceptable), scope);

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description,
            ConfigScope scope) =>
            Bind(file, section, key, defaultValue, description, scope, ConfigVisibility.Visible);

        /// <summary>Binds an entry the kit keeps out of every listing and editor.</summary>
        public static ConfigEntry<T> BindHidden<T>(ConfigFile file, string section, string key, T defaultValue, string description,
            ConfigScope scope = ConfigScope.Local) =>
            Bind(file, section, key, defaultValue, new ConfigDescription(description), scope, ConfigVisibility.Hidden);

        static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description,
            ConfigScope scope, ConfigVisibility visibility)
        {
            // Server-authoritative entries carry Jotunn's admin-only tag, so Jotunn's sync covers them.
            if (scope == ConfigScope.ServerAuthoritative)
                description = new ConfigDescription(description.Description, description.AcceptableValues,
                    description.Tags.Append(new ConfigurationManagerAttributes { IsAdminOnly = true }).ToArray());
            ConfigEntry<T> entry = file.Bind(new ConfigDefinition(section, key), defaultValue, description);
            metadata.Remove(entry);
            metadata.Add(entry, new ConfigEntryMetadata(file.OwnerMetadata?.GUID ?? "", scope, visibility, entry.DefaultValue));
            return entry;
        }

        public static bool TryGetMetadata(ConfigEntryBase entry, out ConfigEntryMetadata metadata) =>
            CyribexConfig.metadata.TryGetValue(entry, out metadata);

        /// <summary>The value in force on this side: the safe fallback while the kit manages it, else the entry's value.</summary>
        public static T Effective<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T fallback) =>
            CyribexAuthority.Decide(productId, scope, true).Source == ConfigValueSource.Managed ? fallback : entry.Value;

        /// <summary>Changes the value where this side may (the authority for server values).</summary>
        public static ConfigAmendResult Amend<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T value)
        {
            if (!CyribexAuthority.Decide(productId, scope, false).Allowed) return new ConfigAmendResult(ConfigAmendRoute.Refused, false);
            entry.Value = value;
            return new ConfigAmendResult(scope == ConfigScope.Local ? ConfigAmendRoute.Local : ConfigAmendRoute.Authority, true);
        }

        /// <summary>
        /// Runs the owner's write for entries of one product, when this side may change all of them.
        /// Exceptions from the write reach the caller.
        /// </summary>
        public static ConfigAmendResult AmendBatch(string productId, IEnumerable<ConfigEntryBase> entries, Action write, string reason)
        {
            ConfigEntryBase[] all = entries.ToArray();
            bool allowed = all.All(e => TryGetMetadata(e, out ConfigEntryMetadata m) && m.ProductId == productId && m.Decision.Allowed);
            if (!allowed) return new ConfigAmendResult(ConfigAmendRoute.Refused, false);
            write();
            bool server = all.Any(e => TryGetMetadata(e, out ConfigEntryMetadata m) && m.Scope == ConfigScope.ServerAuthoritative);
            return new ConfigAmendResult(server ? ConfigAmendRoute.Authority : ConfigAmendRoute.Local, true);
        }
    }

    public static class CyribexAuthority
    {
        /// <summary>
        /// Who decides a setting of this scope on this side. <paramref name="synchronized"/>: the caller
        /// asks about a client that has the server's values (Jotunn's sync), not one still waiting.
        /// </summary>
        public static ConfigDecision Decide(string productId, ConfigScope scope, bool synchronized)
        {
            if (!ProductActive(productId, out ConfigBlockReason reason)) return new ConfigDecision(false, ConfigValueSource.Managed, reason);
            if (scope == ConfigScope.Local || Plugin.Session.IsAuthority) return new ConfigDecision(true, ConfigValueSource.Local, ConfigBlockReason.None);
            return new ConfigDecision(false, synchronized ? ConfigValueSource.AdoptedRemote : ConfigValueSource.Managed, ConfigBlockReason.None);
        }

        /// <summary>A product is active while its registration is, and this side's session can reach an authority.</summary>
        public static bool ProductActive(string productId, out ConfigBlockReason reason)
        {
            if (Plugin.Services.Find(productId) == null) { reason = ConfigBlockReason.ProductDisabled; return false; }
            if (!Plugin.Session.AuthorityReady) { reason = ConfigBlockReason.ActiveSyncLost; return false; }
            reason = ConfigBlockReason.None;
            return true;
        }
    }

    /// <summary>Settings a configuration UI shows dimmed: server values on a client, or locked ones.</summary>
    public static class CyribexBlockedOptions
    {
        static readonly Dictionary<ConfigEntryBase, (string Product, ConfigScope Scope, bool Blocked)> tracked =
            new Dictionary<ConfigEntryBase, (string, ConfigScope, bool)>();

        /// <summary>The language the option texts are shown in.</summary>
        public static string Language => CyribexLanguages.Current;

        public static void Track(string productId, ConfigEntryBase entry, ConfigScope scope, bool blockWhenNotAllowed) =>
            tracked[entry] = (productId, scope, blockWhenNotAllowed);

        public static void Untrack(ConfigEntryBase entry) => tracked.Remove(entry);
    }
}
