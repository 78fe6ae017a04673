// Replacement of the maker's Crucible kit: logging, headless flag, input, server notices, mischief policy, step-aside
// declarations and the kit menu (written from Thing's calls).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>A product's log, written through its BepInEx log source.</summary>
    public sealed class CyribexLog
    {
        readonly ManualLogSource source;

        CyribexLog(ManualLogSource source) => this.source = source;

        public static CyribexLog For(ManualLogSource source, string name) => new CyribexLog(source);
        public void Verbose(string text) => source.LogDebug(text);
        public void Info(string text) => source.LogInfo(text);
        public void Warning(string text) => source.LogWarning(text);
        public void Error(string text) => source.LogError(text);
    }

    static class KitLog
    {
        internal static readonly ManualLogSource Source = new ManualLogSource("Crucible");
    }

    /// <summary>Undoes one registration.</summary>
    sealed class Removal : IDisposable
    {
        Action? remove;
        internal Removal(Action remove) => this.remove = remove;
        public void Dispose() { remove?.Invoke(); remove = null; }
    }

    public static class CyribexHeadless
    {
        /// <summary>False on a process without screens (a dedicated server).</summary>
        public static bool AllowsUi { get; } = true;
    }

    public enum InputContext
    {
        /// <summary>Gameplay keys.</summary>
        World,
        /// <summary>Keys read while a kit window has focus.</summary>
        Platform,
        /// <summary>Gameplay keys that also work while flying.</summary>
        FlyingAllowed
    }

    public enum PadButton
    {
        ShoulderLeft,
        ShoulderRight
    }

    public static class CyribexInput
    {
        static readonly HashSet<PadButton> pads = new HashSet<PadButton>();

        /// <summary>A text field has the keyboard; the kit UI sets it while one is focused.</summary>
        public static bool Typing { get; set; }

        /// <summary>The shortcut went down this frame and no text field takes the keys.</summary>
        public static bool Pressed(KeyboardShortcut shortcut, InputContext context) => !Typing && shortcut.IsDown();

        /// <summary>The stand-in world has no gamepad, so no pad button is ever down.</summary>
        public static bool PadDown(PadButton button) => !Typing && pads.Contains(button);
        public static void PadConsume(PadButton button) => pads.Remove(button);
    }

    public enum ServerNoticePlacement
    {
        Center,
        TopLeft
    }

    public static class CyribexServerNotices
    {
        /// <summary>From the server: shows the text on every player's screen (the host's and each peer's HUD).</summary>
        public static bool TryBroadcast(string outputOwner, string text, ServerNoticePlacement placement)
        {
            if (StandIn.Side != null || ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            if (!CyribexAuthority.ProductActive(outputOwner, out _) || string.IsNullOrWhiteSpace(text)) return false;
            var type = placement == ServerNoticePlacement.TopLeft ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center;
            void Show() => MessageHud.instance?.ShowMessage(type, text, 0, null, false, true);
            Show();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray()) StandIn.As(peer, Show);
            return true;
        }
    }

    public enum MischiefCategory
    {
        /// <summary>Revealing what the world hides (map locations and the like).</summary>
        Information
    }

    public sealed class MischiefDecision
    {
        internal MischiefDecision(bool allowed) => Allowed = allowed;

        public bool Allowed { get; }
    }

    /// <summary>The server's word on mischief categories; the stand-in server permits them while the product is active.</summary>
    public static class CyribexMischief
    {
        public static bool Allows(string productId, MischiefCategory category, ref ConfigBlockReason reason)
        {
            if (CyribexAuthority.ProductActive(productId, out ConfigBlockReason blocked)) return true;
            reason = blocked;
            return false;
        }

        /// <summary>For a peer's request: permitted while that peer is still connected.</summary>
        public static MischiefDecision DecideForPeer(ZRpc? rpc, MischiefCategory category) =>
            new MischiefDecision(rpc != null && rpc.IsConnected());
    }

    /// <summary>Another tool a product steps aside for, by GUID and name.</summary>
    public sealed class SourceMod
    {
        public SourceMod(string guid, string name)
        {
            Guid = guid;
            Name = name;
        }

        public string Guid { get; }
        public string Name { get; }
    }

    public sealed class StepAsideRegistry
    {
        internal readonly Dictionary<string, List<SourceMod>> Sources = new Dictionary<string, List<SourceMod>>(StringComparer.Ordinal);

        public IReadOnlyList<SourceMod> Declared(string productId) =>
            Sources.TryGetValue(productId, out var list) ? list.ToArray() : Array.Empty<SourceMod>();
    }

    public static class CyribexStepAside
    {
        public static void Declare(string productId, string productName, IEnumerable<SourceMod> sources)
        {
            var all = Plugin.Services.StepAside.Sources;
            if (!all.TryGetValue(productId, out var list)) all[productId] = list = new List<SourceMod>();
            foreach (SourceMod source in sources)
                if (!list.Any(s => s.Guid == source.Guid)) list.Add(source);
            KitLog.Source.LogDebug(productName + " steps aside for: " + string.Join(", ", list.Select(s => s.Name)));
        }

        /// <summary>Tells the player, on their console, that a product's module stepped aside for a source tool.</summary>
        public static void ReportModule(string productId, string module, SourceMod source, string translationProduct, string key)
        {
            string text = CyribexTranslations.For(translationProduct)?.Format(key, source.Name) ?? key;
            Console.instance?.Print(text);
            KitLog.Source.LogInfo(productId + " " + module + ": " + text);
        }
    }

    public sealed class MenuEntry
    {
        readonly Action open;
        readonly Func<bool> listed;

        internal MenuEntry(string id, string title, Action open, Func<bool> listed, int order)
        {
            Id = id;
            Title = title;
            Order = order;
            this.open = open;
            this.listed = listed;
        }

        public string Id { get; }
        public string Title { get; }
        public int Order { get; }
        public bool Listed => listed();
        public void Open() => open();
    }

    /// <summary>The kit's menu of product windows.</summary>
    public static class CyribexMenu
    {
        static readonly List<MenuEntry> entries = new List<MenuEntry>();

        /// <summary>The entries listed now, in order.</summary>
        public static IReadOnlyList<MenuEntry> Entries => entries.Where(e => e.Listed).OrderBy(e => e.Order).ToArray();

        public static IDisposable Register(string id, string title, Action open, Func<bool> listed, int order)
        {
            entries.RemoveAll(e => e.Id == id);
            var entry = new MenuEntry(id, title, open, listed, order);
            entries.Add(entry);
            return new Removal(() => entries.Remove(entry));
        }
    }
}
