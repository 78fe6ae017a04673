/*
 * Forwards admin regeneration and reset commands to the "cyribex.delve.admin" capability and turns
 * its tab-separated reply lines into chat text or encoded UI pages. Run refuses callers without
 * server authority, product activation or admin rights, then checks that the capability is
 * registered. RunLoaded reads status first, because the version it reports is used for dry-run
 * staleness checks and page tagging, then finds the caller's peer and dispatches by action and
 * mode. Each remote call goes through Call, which throws when the capability can't answer; each
 * branch catches this and replies with a localized unavailable message, and most outcomes are
 * written to the server audit log.
 */
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Commands;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Moderation;
using ZalraRia.Thing.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ZalraRia.Thing.Runtime;

internal static class ThingDelve
{
    /// <summary>
    /// Resolved against the capability registry on each Call; the function takes an operation name
    /// and arguments and returns a success flag plus reply lines.
    /// </summary>
    private static readonly CapabilityLink<Func<string, IReadOnlyList<string>, Tuple<bool, IReadOnlyList<string>>>> link = new("cyribex.delve.admin", DelveAdminContract.ContractVersion);
    /// <summary>
    /// Checks only that the plugin is ready and a capability with this name exists; version
    /// matching happens later in link.TryGet inside Call.
    /// </summary>
    internal static bool Present => ZalraRia.Cyribex.Crucible.Plugin.IsReady && ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.Any("cyribex.delve.admin");
    internal static IReadOnlyList<string> Run(ParsedCommand command, Actor caller, bool local)
    {
        // Local callers are exempt from the admin check by Id; remote callers must be admins.
        // These refusals come before the presence check, so a non-admin learns nothing about
        // whether the capability is installed.
        if (!ThingServer.CurrentAuthority || !ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady || !ThingModules.ProductActive(out _) || (!local && !ZNet.instance.IsAdmin(caller.Id))) return new[] { ThingText.Text("refused_not_admin") };
        if (!Present) return new[] { ThingText.Text("refused_needs_delve") };
        // Any exception from RunLoaded, including the one Call throws and parse errors from D and
        // I, becomes a single delve_unavailable line.
        try { return RunLoaded(command, caller, local); } catch { return new[] { ThingText.Text("delve_unavailable") }; }
    }
    private static List<string[]> Call(string operation, params string[] arguments)
    {
        // Both a failed link lookup and a failed TryRun throw, so each caller picks its own
        // fallback. Each line is split on tabs, e.g. "version\t3" becomes ["version", "3"].
        if (!link.TryGet(ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities, out var surface) || !DelveAdminContract.TryRun(surface, operation, arguments, out var lines)) throw new InvalidOperationException("DelveUnavailable");
        return lines.Select(line => line.Split('\t')).ToList();
    }
    private static List<string[]> CallAll(string operation, params string[] arguments)
    {
        var rows = new List<string[]>();
        // Each call passes "from=N", where N is the number of rows read so far; a page shorter
        // than 4096 ends the loop. The 10000 limit is checked only before each call, so three full
        // pages end at 12288 rows.
        while (rows.Count < 10000)
        {
            var page = Call(operation, arguments.Concat(new[] { "from=" + rows.Count.ToString(CultureInfo.InvariantCulture) }).ToArray());
            rows.AddRange(page);
            if (page.Count < 4096) break;
        }
        return rows;
    }
    /// <summary>
    /// The "R" format round-trips the float, and the invariant culture keeps a comma decimal
    /// separator out of the arguments.
    /// </summary>
    private static string F(float value) => value.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Throws on malformed fields; the enclosing catch in each branch turns that into an
    /// unavailable reply.
    /// </summary>
    private static double D(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    private static int I(string text) => int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
    /// <summary>
    /// Yields "caller=&lt;uid&gt;" and, when platform is set, "platform=&lt;host&gt;"; the Where
    /// drops the empty placeholder. A null peer (local console) yields no arguments.
    /// </summary>
    private static string[] Caller(ZNetPeer peer, bool platform = false) => peer == null ? Array.Empty<string>() : new[] { "caller=" + peer.m_uid.ToString(CultureInfo.InvariantCulture), platform ? "platform=" + peer.m_socket.GetHostName() : "" }.Where(x => x.Length > 0).ToArray();
    private static IReadOnlyList<string> RunLoaded(ParsedCommand command, Actor caller, bool local)
    {
        var status = Call("status");
        // The first status row must be exactly ["version", v]; the remaining rows describe kinds
        // and are used by the default page below.
        if (status.Count == 0 || status[0].Length != 2 || status[0][0] != "version") return Reply("delve_unavailable");
        var version = status[0][1];
        // The caller is matched by host name against caller.Id and must be ready and connected;
        // admin rights are checked again against this live peer.
        var peer = local ? null : ZNet.instance.GetPeers().FirstOrDefault(p => p != null && p.IsReady() && p.m_rpc != null && p.m_rpc.IsConnected() && p.m_socket != null && p.m_socket.GetHostName() == caller.Id);
        if (!local && (peer == null || !ZNet.instance.IsAdmin(caller.Id))) return Reply("refused_not_admin");
        if (command.Action == ThingAction.RegenerationPage)
        {
            var request = command.Regeneration;
            if (request.Mode == "dryrun")
            {
                // A null Settings counts as editing disabled. The version check rejects a toggle
                // made on a page rendered before the status changed.
                if (Plugin.Settings?.Get(ThingSettings.Remote.Editing) != true) return Reply("refused_disabled_by_server");
                if (request.Version != version) return Reply("message_stale");
                string result;
                try
                {
                    var page = Call("dry_run", request.Kind, request.Enabled ? "on" : "off", "version=" + request.Version);
                    // Only a single-field reply of saved, stale or unknown maps to a message_ key;
                    // any other shape or an exception gives message_failed, and only message_saved
                    // is audited as Done.
                    result = page.Count == 1 && page[0].Length == 1 && (page[0][0] == "saved" || page[0][0] == "stale" || page[0][0] == "unknown") ? "message_" + page[0][0] : "message_failed";
                }
                catch { result = "message_failed"; }
                ThingServer.Audit(caller, ThingAction.RegenerationPage, default, result == "message_saved" ? AuditOutcome.Done : AuditOutcome.Failed, "Delve dry run " + request.Kind + ": " + result);
                return Reply(result);
            }
            if (request.Mode == "due" || request.Mode == "nearest" || request.Mode == "nature")
            {
                try
                {
                    var rows = request.Mode == "nature" ? NatureRows(request) : SiteRows(request, peer, local);
                    // SiteRows can return a plain message instead of a page, so the audit outcome
                    // follows whether ThingUiPage.TryDecode accepts the returned rows.
                    ThingServer.Audit(caller, ThingAction.RegenerationPage, default, ThingUiPage.TryDecode(rows, out _) ? AuditOutcome.Done : AuditOutcome.Failed, "Delve " + request.Mode + " known sites read");
                    return rows;
                }
                catch { return Reply("delve_unavailable"); }
            }
            if (request.Mode == "actions")
            {
                var actions = Call("actions");
                ThingServer.Audit(caller, ThingAction.RegenerationPage, default, AuditOutcome.Done, "Delve " + request.Mode + " read");
                // Lists at most 200 actions, each keyed by its position and with its fields
                // rejoined by tabs.
                return ThingUiPage.Encode("delve_actions", request.Offset, actions.Take(200).Select((fields, at) => new ThingUiRow("action", at.ToString(CultureInfo.InvariantCulture), string.Join("\t", fields), "")), "");
            }
            ThingServer.Audit(caller, ThingAction.RegenerationPage, default, AuditOutcome.Done, "Delve " + request.Mode + " read");
            // Kind rows have 14 fields: name, dry-run flag, checked flag, five counts, a numeric
            // schedule value, schedule text, two on/off flags and an optional note. The page
            // carries the status version so a later dry-run toggle can be checked for staleness.
            return ThingUiPage.Encode("delve", request.Offset, status.Skip(1).Where(k => k.Length == 14 && k[0] == "kind").Select(k =>
            {
                var last = k[3] != "1" ? ThingText.Text("delve_not_checked") : ThingText.Format("delve_counts", I(k[4]), I(k[5]), I(k[6]), I(k[7]), I(k[8]));
                last += "\n" + ThingText.Format("delve_schedule", D(k[9]), k[10], k[11] == "1" ? ThingPanel.Ui("on") : ThingPanel.Ui("off"), k[12] == "1" ? ThingPanel.Ui("on") : ThingPanel.Ui("off"));
                if (k[13].Length > 0) last += "; " + k[13];
                return new ThingUiRow(k[2] == "1" ? "dry_on" : "dry_off", k[1], k[1], last);
            }).ToList(), version);
        }
        if (command.Action == ThingAction.ResetDungeons && command.Target == "nearest")
        {
            try { return ResetNearest(caller, peer, local); } catch { return Reply("delve_unavailable"); }
        }
        if (command.Action == ThingAction.RegenerateNature && command.Target == "nature")
        {
            try { return Surface(true, caller, peer, local); } catch { return Reply("delve_unavailable"); }
        }
        // ResetDungeons maps to one FullReset target, ResetResources to six named targets; any
        // other action passes its own target through.
        var targets = command.Action == ThingAction.ResetDungeons ? new[] { "FullReset" } : command.Action == ThingAction.ResetResources ? new[] { "Chests", "MudPiles", "FrostCaveCrystals", "BlackCores", "Morkhalla", "Hole" } : new[] { command.Target };
        var requested = Call("request", targets.Concat(Caller(peer)).ToArray());
        // The reply must be one row beginning with "requested"; field 1 is the outcome and the
        // rest are names. The request is audited as Done only when at least one name comes back.
        if (requested.Count != 1 || requested[0].Length < 2 || requested[0][0] != "requested") return Reply("delve_unavailable");
        var outcome = requested[0][1];
        var skipped = requested[0].Skip(2).ToList();
        ThingServer.Audit(caller, command.Action, default, skipped.Count > 0 ? AuditOutcome.Done : AuditOutcome.Failed, "Delve request " + string.Join(",", skipped) + "; " + outcome);
        // Outcome "Allowed" selects the skip wording; any other outcome selects the due wording.
        var replies = new List<string> { skipped.Count == 0 ? ThingText.Text("delve_none_active") : ThingText.Format(outcome == "Allowed" ? "delve_requested_skip" : "delve_requested_due", string.Join(", ", skipped)) };
        if (command.Action == ThingAction.ResetResources)
        {
            // A surface reset failure adds an unavailable line but keeps the request reply above
            // it.
            try { replies.AddRange(Surface(false, caller, peer, local)); }
            catch { replies.Add(ThingText.Text("delve_unavailable")); }
        }
        return replies;
    }
    /// <summary>
    /// Site rows have 10 fields. Status precedence is requested, then unknown (empty s[6]), then
    /// due, else s[6] with up to two decimals and the unit in s[7]; for example "1.256" shows as
    /// "1.26".
    /// </summary>
    private static IReadOnlyList<string> NatureRows(RegenerationRequest request) => ThingUiPage.Encode("delve_nature", request.Offset, CallAll("nature", "0", "0").Where(s => s.Length == 10 && s[0] == "site").Take(10000).Select(s =>
    {
        var status = s[4] == "1" ? ThingText.Text("delve_site_requested") : s[6].Length == 0 ? ThingText.Text("delve_site_unknown") : s[5] == "1" ? ThingText.Text("delve_site_due") : D(s[6]).ToString("0.##", CultureInfo.InvariantCulture) + " " + s[7];
        var display = ThingText.Text("delve_kind_" + s[1].ToLowerInvariant()) + " | " + status + " | " + s[8] + " | " + ThingPanel.Ui("delve_dryrun") + ": " + ThingPanel.Ui(s[9] == "1" ? "on" : "off");
        return new ThingUiRow("site", s[2], s[3], display);
    }).ToList(), "");
    private static IReadOnlyList<string> SiteRows(RegenerationRequest request, ZNetPeer peer, bool local)
    {
        // The source stays at the origin unless mode is nearest. The caller's position comes from
        // the local player's ZDO or the peer's character ZDO, which must be owned by that peer.
        Vector3 source = default;
        if (request.Mode == "nearest")
        {
            var caller = local ? Player.m_localPlayer?.GetComponent<ZNetView>()?.GetZDO() : peer == null ? null : ZDOMan.instance?.GetZDO(peer.m_characterID);
            if (caller == null || caller.m_uid.IsNone() || (!local && caller.GetOwner() != peer.m_uid)) return Reply("delve_position_unknown");
            source = caller.GetPosition();
            if (float.IsNaN(source.x) || float.IsInfinity(source.x) || float.IsNaN(source.z) || float.IsInfinity(source.z)) return Reply("delve_position_unknown");
        }
        var rows = CallAll("sites", F(source.x), F(source.z)).Where(s => s.Length == 10 && s[0] == "site");
        // Due keeps flagged sites in the order returned; nearest sorts ascending by the distance
        // in s[8]. The row key joins kind and id as "kind:id".
        var selected = request.Mode == "due" ? rows.Where(s => s[5] == "1") : rows.OrderBy(s => D(s[8]));
        return ThingUiPage.Encode("delve_" + request.Mode, request.Offset, selected.Take(10000).Select(s =>
        {
            var status = s[4] == "1" ? ThingText.Text("delve_site_requested") : s[6].Length == 0 ? ThingText.Text("delve_site_unknown") : s[5] == "1" ? ThingText.Text("delve_site_due") : D(s[6]).ToString("0.##", CultureInfo.InvariantCulture) + " " + s[7];
            // Distance is rounded to whole meters, e.g. 123.6 shows as "124 m".
            var display = ThingText.Text("delve_kind_" + s[1].ToLowerInvariant()) + " | " + status + (request.Mode == "nearest" ? " | " + D(s[8]).ToString("0", CultureInfo.InvariantCulture) + " m" : "") + " | " + ThingPanel.Ui("delve_dryrun") + ": " + ThingPanel.Ui(s[9] == "1" ? "on" : "off");
            return new ThingUiRow("site", s[1] + ":" + s[2], s[3], display);
        }).ToList(), "");
    }
    private static IReadOnlyList<string> ResetNearest(Actor caller, ZNetPeer peer, bool local)
    {
        var source = local ? Player.m_localPlayer?.GetComponent<ZNetView>()?.GetZDO() : peer == null ? null : ZDOMan.instance?.GetZDO(peer.m_characterID);
        // Same ownership and finite-position checks as SiteRows, so a remote caller can't act from
        // a character ZDO owned by another peer.
        if (source == null || source.m_uid.IsNone() || (!local && source.GetOwner() != peer.m_uid)) return Reply("delve_position_unknown");
        var position = source.GetPosition();
        if (float.IsNaN(position.x) || float.IsInfinity(position.x) || float.IsNaN(position.z) || float.IsInfinity(position.z)) return Reply("delve_position_unknown");
        var requested = Call("nearest", new[] { F(position.x), F(position.z) }.Concat(Caller(peer, true)).ToArray());
        // Accepted replies are ["none"], ["position_unknown"], ["queued", name, outcome] and
        // ["refused", outcome]; any other shape is treated as unavailable.
        var fields = requested.Count == 1 ? requested[0] : Array.Empty<string>();
        if (fields.Length == 1 && fields[0] == "none") return Reply("delve_nearest_none");
        if (fields.Length == 1 && fields[0] == "position_unknown") return Reply("delve_position_unknown");
        var queued = fields.Length == 3 && fields[0] == "queued";
        if (!queued && (fields.Length != 2 || fields[0] != "refused")) return Reply("delve_unavailable");
        var outcome = queued ? fields[2] : fields[1];
        ThingServer.Audit(caller, ThingAction.ResetDungeons, default, queued ? AuditOutcome.Done : AuditOutcome.Failed, "Delve nearest known site " + outcome + (queued ? " queued for one guarded evaluation" : " refused"));
        if (!queued) return Reply("delve_nearest_refused");
        return new[] { ThingText.Format("delve_nearest_queued", fields[1], outcome) };
    }
    private static IReadOnlyList<string> Surface(bool nature, Actor caller, ZNetPeer peer, bool local)
    {
        // Unlike the site calls, the height is sent too. Local use falls back to the ZNet
        // reference position when no player exists; caller arguments are added only for remote
        // use.
        var position = local ? Player.m_localPlayer == null ? ZNet.instance.GetReferencePosition() : Player.m_localPlayer.transform.position : peer.GetRefPos();
        var replies = Call(nature ? "surface_nature" : "surface_resources", new[] { F(position.x), F(position.y), F(position.z), caller.Name }.Concat(Caller(local ? null : peer)).ToArray()).Select(fields => string.Join("\t", fields)).ToList();
        // Always audited as Done, recording the first reply line or an empty string.
        ThingServer.Audit(caller, nature ? ThingAction.RegenerateNature : ThingAction.ResetResources, default, AuditOutcome.Done, "Delve surface reset " + (nature ? "nature" : "resources") + ": " + (replies.Count > 0 ? replies[0] : ""));
        return replies;
    }
    private static IReadOnlyList<string> Reply(string key) => new[] { ThingText.Text(key) };
}
