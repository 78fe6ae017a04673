// Stand-in for the Jotunn mod library: console commands, config synchronisation events, network-compatibility attributes (not the library).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Configs
{
    /// <summary>The ConfigurationManager tag Jotunn reads; IsAdminOnly entries are synchronised from the server.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly { get; set; }
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        readonly List<ConsoleCommand> commands = new List<ConsoleCommand>();

        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand command)
        {
            if (commands.Any(c => string.Equals(c.Name, command.Name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Console command " + command.Name + " is already added.");
            commands.Add(command);
            // As Jotunn does: the game's console learns the command too ("help" lists it, a typed line runs it).
            new Terminal.ConsoleCommand(command.Name, command.Help, args => command.Run(args.Args.Skip(1).ToArray()));
        }
    }

    public sealed class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(HashSet<string> updatedPluginGUIDs) => UpdatedPluginGUIDs = updatedPluginGUIDs;

        public HashSet<string> UpdatedPluginGUIDs { get; }
    }

    /// <summary>
    /// Jotunn's admin-only config sync. All sides share one process, so values need no copying:
    /// a sync is the event raised on each receiving client's side.
    /// </summary>
    public class SynchronizationManager
    {
        readonly Dictionary<ConfigEntryBase, string> cached = new Dictionary<ConfigEntryBase, string>();

        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs>? OnConfigurationSynchronized;

        /// <summary>Jotunn manages a file when one of its entries is tagged admin-only.</summary>
        public bool ShouldManageConfig(ConfigFile config) => config.Any(pair => AdminOnly(pair.Value));

        /// <summary>Remembers the managed entries' values, so the next send carries only what changed.</summary>
        public void CacheConfigurationValues()
        {
            cached.Clear();
            foreach (ConfigFile config in ManagedFiles())
                foreach (var pair in config.Where(p => AdminOnly(p.Value)))
                    cached[pair.Value] = pair.Value.GetSerializedValue();
        }

        /// <summary>Sends the changed admin-only values to every connected client.</summary>
        public void SynchronizeChangedConfig()
        {
            var changed = new HashSet<string>();
            foreach (var plugin in Chainloader.PluginInfos.Values.Where(p => p.Instance != null))
                if (plugin.Instance!.Config.Any(p => AdminOnly(p.Value) && (!cached.TryGetValue(p.Value, out string before) || before != p.Value.GetSerializedValue())))
                    changed.Add(plugin.Metadata.GUID);
            cached.Clear();
            if (changed.Count == 0 || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray()) Send(peer, changed);
        }

        /// <summary>The first sync a client gets when it connects: every managed plugin's values.</summary>
        public void SynchronizeInitial(ZNetPeer peer)
        {
            var guids = new HashSet<string>(Chainloader.PluginInfos.Values
                .Where(p => p.Instance != null && ShouldManageConfig(p.Instance.Config)).Select(p => p.Metadata.GUID));
            Send(peer, guids);
        }

        static void Send(ZNetPeer peer, HashSet<string> guids) =>
            StandIn.As(peer, () => OnConfigurationSynchronized?.Invoke(Instance, new ConfigurationSynchronizationEventArgs(guids)));

        static IEnumerable<ConfigFile> ManagedFiles() =>
            Chainloader.PluginInfos.Values.Where(p => p.Instance != null).Select(p => p.Instance!.Config);

        static bool AdminOnly(ConfigEntryBase entry) =>
            entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}
