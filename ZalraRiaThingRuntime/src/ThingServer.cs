using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Communication;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Moderation;

namespace ZalraRia.Thing.Runtime;

/// <summary>
/// The server half of the standalone module. It loads the ledger and announcements when the server's world does
/// and releases them when it closes.
/// </summary>
public static class ThingServer
{
    private const float KickDelaySeconds = 1.5f;
    private const double AuditPruneSeconds = 3600;

    private static readonly Actor System = new("thing", "Thing");

    private static CyribexLog? log;
    private static ZNet? net;

    private static ModerationLedger ledger = new();
    private static IReadOnlyList<Announcement> announcements = Array.Empty<Announcement>();
    private static readonly ShutdownCountdown countdown = new();
    private static readonly HashSet<long> greeted = [];
    private static readonly List<(long uid, double at)> pendingKicks = [];
    private static readonly PlayerFreezeSet frozen = new();
    private static readonly Dictionary<string, ZNetPeer> freezeConnections = new(StringComparer.Ordinal);
    private static readonly Dictionary<long, (PlayerFreezeUpdate Update, Actor Admin, Actor Target, double Sent)> pendingFreezes = new();
    private static readonly Stopwatch clock = new();
    private static double lastSecond = -1;
    private static double lastAnnouncement;
    private static double nextPrune;

    /// <summary>True while a server world is complete and able to deliver Thing's service.</summary>
    public static bool Active => net != null;

    // Durable effects belong to that ZNet world: only the world that is current and serving may change them.
    internal static bool CurrentAuthority => net != null && ReferenceEquals(net, ZNet.instance) && net.IsServer();

    /// <summary>The loaded ledger, for the console and the approval gate.</summary>
    public static ModerationLedger Ledger => ledger;

    /// <summary>Binds the server module to Thing's ordinary logger.</summary>
    public static void Initialize(CyribexLog logger)
    {
        log = logger;
        ThingMessages.Initialize(logger);
    }

    /// <summary>
    /// Once a second while Thing is active: expire mutes and temporary bans, warn and save for a running
    /// shutdown, and announce what is due.
    /// </summary>
    public static void Tick()
    {
        var current = ZNet.instance;
        if (current == null || !current.IsServer() || !ThingModules.ProductActive(out _))
        {
            // Leaving the world, losing server role or the product going inactive all drop loaded
            // state, so nothing acts on a world that is no longer serving.
            if (net != null) Unload();
            return;
        }
        // A different ZNet instance means a new world; its data is loaded before anything below
        // uses it.
        if (!ReferenceEquals(current, net)) Load(current);
        // A load that failed left Thing inactive; the next tick loads again.
        if (net == null) return;
        ThingMessages.Tick();

        double now = clock.Elapsed.TotalSeconds;
        // Kicks are checked on every call, not once a second, so the delay stays close to
        // KickDelaySeconds.
        RunPendingKicks(now);
        // Everything below runs at most once a second. With lastSecond at -1 after a load, the
        // first tick always gets through.
        if (now - lastSecond < 1) return;
        lastSecond = now;

        // One failing step is logged and the next second tries again; it does not escape to the
        // caller.
        try
        {
            LiftExpired();
            SyncFreezes(now);
            Announce(now);
            Countdown(now);
            Greet();
            // nextPrune is 0 after a load, so pruning runs on the first full tick, then every hour
            // of clock time.
            if (now >= nextPrune)
            {
                PruneAudit();
                nextPrune = now + AuditPruneSeconds;
            }
        }
        catch (Exception e)
        {
            log?.Warning("Thing server tick: " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>The ready players currently connected, for the console block and the presentation commands.</summary>
    public static IReadOnlyList<OnlinePlayer> Online()
    {
        if (net == null) return Array.Empty<OnlinePlayer>();
        return net.GetPeers()
            .Where(p => p is not null && p.IsReady() && p.m_socket is not null)
            .Select(p => new OnlinePlayer(new Actor(p.m_socket.GetHostName() ?? "", p.m_playerName ?? ""), p))
            .Where(p => p.Actor.Id.Length > 0)
            .ToList();
    }

    // ---- administrative acts ----

    /// <summary>Disconnects a connected player, with the reason they will be shown. The kick waits a moment after
    /// the notice is sent.</summary>
    public static void Kick(OnlinePlayer target, Actor admin, string reason)
    {
        string cleaned = Reasons.Normalize(reason);
        ThingNotices.Send(target.Peer.m_uid, "kicked", cleaned.Length == 0 ? ThingText.Text("no_reason") : cleaned);
        // The kick waits KickDelaySeconds, 1.5, so the notice can reach the client before the
        // connection closes. A kick issued at 10.0 seconds runs on the first tick at or after
        // 11.5.
        pendingKicks.Add((target.Peer.m_uid, clock.Elapsed.TotalSeconds + KickDelaySeconds));
        Audit(admin, ThingAction.Kick, target.Actor, AuditOutcome.Done, cleaned);
    }

    /// <summary>
    /// Bans a player, permanently (<paramref name="duration"/> null) or temporarily. The game's own ban file holds
    /// every entry and never expires one, so the module remembers the deadline and lifts it itself.
    /// </summary>
    public static LedgerChange Ban(Actor target, OnlinePlayer? online, Actor admin, string reason, TimeSpan? duration)
    {
        string cleaned = Reasons.Normalize(reason);
        LedgerChange change = ledger.Ban(target, admin, cleaned, DateTime.UtcNow, duration);
        // The game's ban list is updated as well as the ledger, since the game refuses sign-ins
        // from that list.
        net!.Ban(target.Id);
        if (online.HasValue)
        {
            string shown = cleaned.Length == 0 ? ThingText.Text("no_reason") : cleaned;
            if (duration.HasValue) ThingNotices.Send(online.Value.Peer.m_uid, "banned_for", Durations.Describe(duration.Value), shown);
            else ThingNotices.Send(online.Value.Peer.m_uid, "banned", shown);
            // A banned player who is online gets the same delayed kick, so they see the ban notice
            // first.
            pendingKicks.Add((online.Value.Peer.m_uid, clock.Elapsed.TotalSeconds + KickDelaySeconds));
        }
        SaveLedger();
        Audit(admin, duration.HasValue ? ThingAction.TempBan : ThingAction.Ban, target, AuditOutcome.Done,
            (duration.HasValue ? Durations.Describe(duration.Value) + ": " : "") + cleaned);
        return change;
    }

    /// <summary>Lifts a ban, from the game's file and from Thing's ledger both: otherwise the game's file would still refuse the next sign-in.</summary>
    public static LedgerChange Unban(string id, Actor admin)
    {
        LedgerChange change = ledger.Unban(id);
        net!.Unban(id);
        SaveLedger();
        // The game's file is cleared even when Thing's ledger had no entry, and the audit records
        // that case.
        Audit(admin, ThingAction.Unban, new Actor(id, ""), AuditOutcome.Done, change == LedgerChange.Removed ? "" : "not in Thing's ledger");
        return change;
    }

    /// <summary>Records a warning against a player and shows it to them: a warning nobody sees warns nobody.</summary>
    public static void Warn(OnlinePlayer target, Actor admin, string reason)
    {
        string cleaned = Reasons.Normalize(reason);
        ledger.Warn(target.Actor, admin, cleaned, DateTime.UtcNow);
        ThingNotices.Send(target.Peer.m_uid, "warned", cleaned);
        SaveLedger();
        Audit(admin, ThingAction.Warn, target.Actor, AuditOutcome.Done, cleaned);
    }

    /// <summary>
    /// Broadcasts an admin's text as a server notice, centered or top-left, while this world is the current authority,
    /// and audits whether it was sent.
    /// </summary>
    public static bool Say(Actor admin, string text, bool topLeft = false)
    {
        // Outside the current authority nothing is broadcast, and the attempt is audited as
        // failed.
        bool sent = CurrentAuthority && CyribexServerNotices.TryBroadcast(
            outputOwner: "com.cyribex.thing",
            text: text,
            placement: topLeft ? ServerNoticePlacement.TopLeft : ServerNoticePlacement.Center);
        Audit(admin, ThingAction.Broadcast,
            default(Actor),
            sent ? AuditOutcome.Done : AuditOutcome.Failed,
            (topLeft ? "top-left: " : "center: ") + text);
        return sent;
    }

    internal static MuteWriteResult Mute(OnlinePlayer target, Actor admin, string reason, TimeSpan? duration)
    {
        // Refused unless this world is the current authority and the target is still connected on
        // the same peer object, so a mute is never written for a stale handle.
        if (!CurrentAuthority || !Online().Any(p => ReferenceEquals(p.Peer, target.Peer) &&
            p.Actor.Id == target.Actor.Id))
            return MuteWriteResult.Refused;
        ledger.Mute(target.Actor, admin, reason, DateTime.UtcNow, duration);
        bool saved = SaveLedger();
        if (duration.HasValue)
            TellMute(target.Peer.m_uid, "muted_for", Durations.Describe(duration.Value));
        else
            TellMute(target.Peer.m_uid, "muted_until_lifted");
        Audit(admin, ThingAction.Mute, target.Actor, saved ? AuditOutcome.Done : AuditOutcome.Failed,
            "server-enforced; " + (duration.HasValue ? Durations.Describe(duration.Value) : "until lifted") + "; " +
            Reasons.Normalize(reason) + (saved ? "" : "; live ledger changed; persistence uncertain"));
        // The in-memory ledger already holds the mute even when saving failed, so the caller is
        // told it applies only until the world is unloaded.
        if (!saved) return MuteWriteResult.LiveOnly;
        return MuteWriteResult.Saved;
    }

    internal static bool SetFrozen(OnlinePlayer target, Actor admin, bool on)
    {
        if (!CurrentAuthority || target.Peer == null || target.Peer.m_uid == 0) return false;
        // The target must still be connected on the same peer object with the same id. A stale
        // OnlinePlayer from before a reconnect is refused.
        if (!Online().Any(player => ReferenceEquals(player.Peer, target.Peer) && player.Actor.Id == target.Actor.Id)) return false;
        RetainFreezeConnections();
        if (!frozen.TrySet(target.Actor.Id, target.Peer.m_uid, on, out PlayerFreezeUpdate update)) return false;
        // Keyed by revision so a later change for the same player gets its own entry, and
        // SyncFreezes can tell which one is current.
        pendingFreezes[update.Revision] = (update, admin, target.Actor, clock.Elapsed.TotalSeconds);
        try { ThingPlayerFreeze.Push(update); }
        catch (Exception e) { log?.Warning("Thing freeze notice failed: " + e.GetType().Name); }
        return true;
    }

    internal static void AcknowledgeFreeze(long peer, long revision, bool on)
    {
        // Only an acknowledgement for a revision still pending is audited; a late one for a
        // dropped or superseded revision changes nothing.
        if (!CurrentAuthority || !pendingFreezes.TryGetValue(revision, out var pending)) return;
        // The acknowledging peer must still be the player the freeze was sent to, so a uid reused
        // by someone else cannot confirm it.
        if (!Online().Any(player => player.Peer.m_uid == peer && player.Actor.Id == pending.Target.Id)) return;
        RetainFreezeConnections();
        if (!frozen.Acknowledge(peer, revision, on)) return;
        pendingFreezes.Remove(revision);
        Audit(pending.Admin, on ? ThingAction.FreezePlayer : ThingAction.UnfreezePlayer, pending.Target, AuditOutcome.Done,
            "client acknowledged; clears on disconnect; local input enforcement");
    }

    private static void SyncFreezes(double now)
    {
        RetainFreezeConnections();
        foreach (var item in pendingFreezes.ToArray())
        {
            var (update, admin, target, sent) = item.Value;
            // A pending freeze is given up once a newer update replaces it or ten seconds pass
            // without acknowledgement. The failure is audited, but Due below keeps pushing
            // whatever state is current.
            if (!frozen.IsCurrent(update) || now - sent >= 10)
            {
                pendingFreezes.Remove(item.Key);
                Audit(admin, update.Frozen ? ThingAction.FreezePlayer : ThingAction.UnfreezePlayer, target, AuditOutcome.Failed,
                    "not acknowledged: disconnected, superseded or timed out; current state continues to retry");
            }
        }
        // Pushes are best-effort and repeated each second until the client acknowledges, so one
        // failed push is only logged.
        foreach (PlayerFreezeUpdate update in frozen.Due(now))
        {
            try { ThingPlayerFreeze.Push(update); }
            catch (Exception e) { log?.Warning("Thing freeze retry failed: " + e.GetType().Name); }
        }
    }

    private static void RetainFreezeConnections()
    {
        var online = Online();
        foreach (OnlinePlayer player in online)
        {
            // The same id on a different peer object means the player reconnected, so the freeze
            // state tied to the old connection is dropped before the new one is recorded.
            if (freezeConnections.TryGetValue(player.Actor.Id, out var known) && !ReferenceEquals(known, player.Peer))
                frozen.Disconnect(player.Actor.Id);
        }
        freezeConnections.Clear();
        foreach (OnlinePlayer player in online) freezeConnections[player.Actor.Id] = player.Peer;
        // Keeps only players connected right now, paired with their current uid, so freeze state
        // never outlives a connection.
        frozen.Retain(online.Select(player => new KeyValuePair<string, long>(player.Actor.Id, player.Peer.m_uid)));
    }

    internal static MuteWriteResult Unmute(Actor target, OnlinePlayer? online, Actor admin)
    {
        if (!CurrentAuthority) return MuteWriteResult.Refused;
        ledger.Unmute(target.Id);
        bool saved = SaveLedger();
        if (online.HasValue) TellMute(online.Value.Peer.m_uid, "unmuted");
        Audit(admin, ThingAction.Unmute, target, saved ? AuditOutcome.Done : AuditOutcome.Failed,
            saved ? "server-enforced" : "live ledger changed; persistence uncertain");
        if (!saved) return MuteWriteResult.LiveOnly;
        return MuteWriteResult.Saved;
    }

    /// <summary>Tells one signed-in player about their mute. Best-effort: a failed notice never blocks the change.</summary>
    private static void TellMute(long peer, string key, params object[] values)
    {
        try { ThingNotices.Send(peer, key, values); }
        catch (Exception e) { log?.Warning("Thing mute notice failed: " + e.GetType().Name); }
    }

    /// <summary>
    /// Starts the world-ending countdown. Players are warned at each configured minute and the world is saved when it
    /// reaches zero, through the ordinary save: the module never closes the server itself.
    /// </summary>
    public static void StartShutdown(Actor admin, int minutes)
    {
        var moments = ThingSettings.Communication.ShutdownWarnings
            .Normalize(Plugin.Settings?.Get(ThingSettings.Communication.ShutdownWarnings) ?? "").Split(',')
            .Where(p => p.Length > 0)
            .Select(int.Parse)!;
        CountdownEvent started = countdown.Start(minutes, moments, clock.Elapsed.TotalSeconds);
        // The first warning goes out at once with the minutes the countdown reports.
        ThingNotices.Broadcast("shutdown_warning", started.MinutesLeft);
        Audit(admin, ThingAction.Shutdown, default, AuditOutcome.Done, minutes + " min");
    }

    /// <summary>Withdraws the countdown and says so. Players must not work out from silence that it still stands.</summary>
    public static bool CancelShutdown(Actor admin)
    {
        // Returns false with no broadcast or audit when no countdown was running.
        if (!countdown.Cancel()) return false;
        ThingNotices.Broadcast("shutdown_canceled");
        Audit(admin, ThingAction.CancelShutdown, default, AuditOutcome.Done, "");
        return true;
    }

    /// <summary>The server's own world save, run on demand.</summary>
    public static void SaveWorld(Actor admin)
    {
        net!.Save(false, true, false);
        Audit(admin, ThingAction.SaveWorld, default, AuditOutcome.Done, "");
    }

    // ---- the audit log ----

    /// <summary>
    /// Writes one line. Failing is logged and survived: an unwritable log must never stop a player being kicked.
    /// </summary>
    public static void Audit(Actor admin, ThingAction action, Actor target, AuditOutcome outcome, string detail)
    {
        try
        {
            // The folder is created each time so a deleted data folder does not stop auditing.
            Directory.CreateDirectory(ThingPaths.DataFolder);
            var now = DateTime.UtcNow;
            var entry = new AuditEntry(now, admin.Id, admin.Name, action,
                target.Id ?? "", target.Name ?? "",
                outcome, detail);
            // One file per UTC day, chosen by the entry's own time, so a write just after midnight
            // goes to the new day's file.
            File.AppendAllText(Path.Combine(ThingPaths.DataFolder, AuditLog.FileName(now)), entry.ToLine() + "\n");
        }
        catch (Exception e)
        {
            log?.Warning("Thing audit write failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>Swaps in a rewritten announcement list while Thing is running.</summary>
    internal static void ReloadAnnouncements(IReadOnlyList<Announcement> entries)
    {
        announcements = entries.ToArray();
        // Resetting the last time means a reload starts each interval over, rather than firing
        // everything at once.
        lastAnnouncement = clock.Elapsed.TotalSeconds;
    }

    public static void Unload()
    {
        ThingMessages.Reset();
        ThingChatMute.Reset();
        net = null;
        // A fresh empty ledger, so no bans or mutes carry over into the next world.
        ledger = new();
        announcements = Array.Empty<Announcement>();
        countdown.Cancel();
        greeted.Clear();
        pendingKicks.Clear();
        frozen.ClearAll();
        freezeConnections.Clear();
        pendingFreezes.Clear();
        // The clock is stopped and zeroed; Load restarts it, so every scheduled time counts from
        // the world's load.
        clock.Reset();
        ThingAccess.Clear();
    }

    private static void Load(ZNet current)
    {
        Unload();  // drops any reference to the previous world before this one's data is read

        net = current;
        clock.Restart();
        lastSecond = -1;
        // announcements and audit pruning start over for this world
        lastAnnouncement = 0;
        nextPrune = 0;

        try
        {
            Directory.CreateDirectory(ThingPaths.DataFolder);
            // With no ledger file the empty ledger from Unload stays in place.
            if (File.Exists(ThingPaths.LedgerFile))
            {
                ledger = ModerationLedger.Load(File.ReadAllText(ThingPaths.LedgerFile), out int skipped);
                if (skipped > 0) log?.Warning("Thing ledger: " + skipped + " unreadable lines skipped.");
            }
            // A missing announcements file is written out empty so it can be edited.
            if (!File.Exists(ThingPaths.AnnouncementsFile))
                File.WriteAllText(ThingPaths.AnnouncementsFile, Announcements.Format(Array.Empty<Announcement>()));

            var file = Announcements.Parse(File.ReadAllText(ThingPaths.AnnouncementsFile));
            announcements = file.Entries;
            foreach (var problem in file.Problems)
                log?.Warning("Thing.Announcements.yml " + problem);
            // Access is bound to this world's id only when the data above loaded without an
            // exception.
            ThingAccess.Bind(current.GetWorldUID());
            log?.Verbose("Thing server data loaded: " + ledger.Bans.Count + " bans, " + ledger.Mutes.Count + " mutes, " + announcements.Count + " announcements.");
        }
        catch (Exception e)
        {
            log?.Warning("Thing server data could not be loaded: " + e.GetType().Name + ": " + e.Message);
            // Thing stays inactive, so no save overwrites the unread ledger.
            Unload();
        }
    }

    /// <summary>Writes the ledger through a temporary file and renaming, so a crash mid-write cannot truncate the live one.</summary>
    private static bool SaveLedger()
    {
        try
        {
            Directory.CreateDirectory(ThingPaths.DataFolder);
            string temporary = ThingPaths.LedgerFile + ".tmp";
            string text = ledger.Save();
            File.WriteAllText(temporary, text);
            // File.Replace needs an existing destination, so the very first save moves the
            // temporary file into place instead.
            if (File.Exists(ThingPaths.LedgerFile)) File.Replace(temporary, ThingPaths.LedgerFile, null);
            else File.Move(temporary, ThingPaths.LedgerFile);
            // Reading the file back confirms the content really landed; a mismatch counts as a
            // failed save.
            return File.ReadAllText(ThingPaths.LedgerFile) == text;
        }
        catch (Exception e)
        {
            log?.Warning("Thing ledger write failed: " + e.GetType().Name + ": " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Kicks whoever has now waited out the kick delay.
    /// </summary>
    private static void RunPendingKicks(double now)
    {
        if (pendingKicks.Count == 0 || net == null) return;
        // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
        for (int i = pendingKicks.Count - 1; i >= 0; i--)
        {
            if (pendingKicks[i].at > now) continue;
            var peer = net.GetPeer(pendingKicks[i].uid);
            // The entry is removed even when the peer has already gone, so a departed player is
            // never retried.
            pendingKicks.RemoveAt(i);
            if (peer != null) net.InternalKick(peer);
        }
    }

    /// <summary>Takes a ban whose deadline has passed out of both stores and on to the audit log.</summary>
    private static void LiftExpired()
    {
        // Expired bans leave the ledger first, then the game's list, so the next sign-in is
        // accepted.
        var lifted = ledger.TakeExpired(DateTime.UtcNow);
        foreach (var record in lifted)
        {
            net!.Unban(record.Target.Id);
            Audit(System, ThingAction.Unban, record.Target, AuditOutcome.Done, "temporary ban ended");
            log?.Info(ThingText.Format("temp_ban_lifted", record.Target.Name.Length > 0 ? record.Target.Name : record.Target.Id));
        }

        // An ended temporary mute is taken out of the ledger and into the audit log, and whoever is still
        // connected is told it has been lifted.
        var unmuted = ledger.TakeExpiredMutes(DateTime.UtcNow);
        foreach (var mute in unmuted)
        {
            OnlinePlayer? online = Online().FirstOrDefault(p => p.Actor.Id == mute.Target.Id);
            // FirstOrDefault over OnlinePlayer values yields a default player rather than null
            // when nobody matches, so the nullable always has a value; a null Peer is what marks
            // an absent player.
            if (online.Value.Peer != null)
            {
                TellMute(online.Value.Peer.m_uid, "unmuted");
            }
            Audit(System, ThingAction.Unmute, mute.Target, AuditOutcome.Done, "temporary server-enforced mute ended");
        }

        // The ledger is saved only when something was actually taken out of it.
        if (lifted.Count > 0 || unmuted.Count > 0) SaveLedger();
    }

    /// <summary>Publishes every announcement whose interval has elapsed (see <see cref="Announcements.Due"/>).</summary>
    private static void Announce(double now)
    {
        // With no announcements the time still moves on, so entries added later count their
        // interval from now.
        if (announcements.Count == 0) { lastAnnouncement = now; return; }
        foreach (var announcement in Announcements.Due(announcements, lastAnnouncement, now))
        {
            ThingNotices.Broadcast("", announcement.Text);
        }
        // The window moves forward every second, so each interval is judged from the last check
        // only.
        lastAnnouncement = now;
    }

    /// <summary>
    /// Drives the shutdown countdown: a warning at each configured moment and, at zero, a save through the game's own one.
    /// Thing never closes the server.
    /// </summary>
    private static void Countdown(double now)
    {
        foreach (var e in countdown.Tick(now))
        {
            if (e.Kind == CountdownEventKind.Warn)
            {
                ThingNotices.Broadcast("shutdown_warning", e.MinutesLeft);
            }
            else if (e.Kind == CountdownEventKind.Save)
            {
                ThingNotices.Broadcast("shutdown_saving");
                // The countdown ends in the game's own save; the server is never closed here.
                net!.Save(false, true, false);
                Audit(System, ThingAction.SaveWorld, default, AuditOutcome.Done, "shutdown countdown reached zero");
            }
        }
    }

    /// <summary>Says today's message to each player the first time their character is in the world.</summary>
    private static void Greet()
    {
        // A null message means no greeting, but players are still marked as greeted.
        string? message = MessageOfTheDay.ForJoin(Plugin.Settings?.Get(ThingSettings.Communication.MessageOfTheDay));
        var readyPeers = new HashSet<long>();
        foreach (var peer in net!.GetPeers())
        {
            // A player counts as present only when ready and with a character in the world, so the
            // greeting is not sent during loading.
            if (peer is null || !peer.IsReady() || peer.m_characterID == ZDOID.None) continue;
            readyPeers.Add(peer.m_uid);
            if (greeted.Add(peer.m_uid) && message is not null) ThingNotices.Send(peer.m_uid, "", message);
        }
        // Uids that are no longer ready are dropped, so a player who rejoins is greeted again.
        greeted.IntersectWith(readyPeers);  // anyone who has left is welcome again next time
    }

    /// <summary>Deletes audit logs older than the configured retention, by their own file name, so the rule needs no file dates.</summary>
    private static void PruneAudit()
    {
        // Retention falls back to 30 days when no settings are available.
        int days = Plugin.Settings?.Get(ThingSettings.General.AuditLogDays) ?? 30;
        if (!Directory.Exists(ThingPaths.DataFolder)) return;
        foreach (string file in Directory.GetFiles(ThingPaths.DataFolder, "audit-*.log"))
        {
            // Age is read from the file name, so a copied or touched file keeps its place in the
            // order.
            if (!AuditLog.Expired(Path.GetFileName(file), DateTime.UtcNow, days)) continue;
            // A file that cannot be deleted is logged and skipped; the others are still pruned.
            try { File.Delete(file); }
            catch (Exception e) { log?.Warning("Thing audit prune: " + e.GetType().Name); }
        }
    }
}
