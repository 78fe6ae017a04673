/*
 * Patches the routed-RPC handler with a Harmony prefix that, on the authority, drops chat messages
 * from peers whose host name the ledger marks as muted. Initialize installs the patch once and
 * Shutdown removes it. The prefix peeks at the package header to tell global chat from character
 * chat, and the finally block restores the read position so the original handler still parses from
 * the start. Every denial goes through Deny, which sends the muted peer a notice throttled per
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;

namespace ZalraRia.Thing.Runtime;

internal static class ThingChatMute
{
    /// <summary>
    /// Compared against the method hash read from each routed package.
    /// </summary>
    private static readonly int GlobalChat = "ChatMessage".GetStableHashCode();
    private static readonly int CharacterChat = "Say".GetStableHashCode();
    private static readonly Dictionary<ZRpc, float> notices = new Dictionary<ZRpc, float>();
    private static Harmony harmony;
    internal static void Initialize()
    {
        if (harmony != null) return;
        // If patching throws, the partial patch is removed and harmony stays null, so a later
        // Initialize can retry.
        var patcher = new Harmony("com.cyribex.thing.chat-mute");
        try
        {
            patcher.Patch(AccessTools.Method(typeof(ZRoutedRpc), "RPC_RoutedRPC"),
                new HarmonyMethod(typeof(ThingChatMute), nameof(BeforeIncoming)));
            harmony = patcher;
        }
        catch { patcher.UnpatchSelf(); throw; }
    }
    /// <summary>
    /// Returning false skips the original RPC handler (the message is dropped); returning true lets
    /// it run.
    /// </summary>
    private static bool BeforeIncoming(ZRpc __0, ZPackage __1)
    {
        var net = ZNet.instance;
        // Until every readiness check passes, all traffic goes through unfiltered.
        if (!ThingServer.CurrentAuthority || !Plugin.Ready || !ZalraRia.Cyribex.Crucible.Plugin.IsReady ||
            !ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady ||
            !ThingModules.ProductActive(out _) ||
            net == null || __0 == null || !__0.IsConnected())
            return true;
        var peer = net.GetPeer(__0);
        // The peer must own exactly this RPC object and be ready, so a stale or foreign connection
        // is never filtered.
        if (peer == null || !ReferenceEquals(peer.m_rpc, __0) || !peer.IsReady() || peer.m_socket == null)
            return true;
        string host = peer.m_socket.GetHostName();
        if (string.IsNullOrEmpty(host) || !ThingServer.Ledger.IsMuted(host, DateTime.UtcNow)) return true;
        int start = __1.GetPos();
        bool messageShape = false;
        try
        {
            // Skips three leading long fields to reach the target id and the method hash.
            __1.ReadLong(); __1.ReadLong(); __1.ReadLong();
            var target = __1.ReadZDOID();
            int kind = __1.ReadInt();
            // Global chat must have no target and character chat must have one; any other shape is
            // passed on untouched.
            messageShape = kind == GlobalChat && target.IsNone() ||
                           kind == CharacterChat && !target.IsNone();
            if (!messageShape) return true;
            // Oversized packages from a muted host are refused before their payload is parsed.
            if (__1.Size() > 65536) return Deny(peer);
            int length = __1.ReadInt();
            int minimum = kind == GlobalChat ? 16 : 4;
            // The declared payload length must lie between the per-kind minimum and the bytes
            // actually remaining.
            if (length < minimum || length > __1.Size() - __1.GetPos()) return Deny(peer);
            if (kind == GlobalChat) __1.ReadVector3();
            int type = __1.ReadInt();
            // From a muted host, only global chat whose type field is 3 passes; every other chat
            // message is denied.
            return kind == GlobalChat && type == 3 ? true : Deny(peer);
        }
        catch { return messageShape ? Deny(peer) : true; }
        finally { __1.SetPos(start); }
    }
    private static bool Deny(ZNetPeer peer)
    {
        float now = UnityEngine.Time.realtimeSinceStartup;
        // Sends at most one notice per connection every 2 seconds; later denials within that
        // window stay silent.
        if (!notices.TryGetValue(peer.m_rpc, out float sent) || now - sent >= 2f)
        {
            foreach (var old in notices.Keys.Where(rpc => !rpc.IsConnected()).ToArray())
                notices.Remove(old);
            // Disconnected entries are pruned first; if 256 still remain, the whole map is cleared
            // to bound its size.
            if (notices.Count >= 256) notices.Clear();
            notices[peer.m_rpc] = now;
            // A failed notice does not undo the denial.
            try { ThingNotices.Send(peer.m_uid, "you_are_muted"); } catch { }
        }
        return false;
    }

    internal static void Reset() => notices.Clear();

    internal static void Shutdown()
    {
        harmony?.UnpatchSelf(); harmony = null; Reset();
    }
}
