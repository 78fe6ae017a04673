/*
 * Sets the server's network time to a requested time of day and can keep it frozen. A Harmony
 * prefix on ZNet.UpdateNetTime zeroes the time step while frozen, after Maintain confirms that the
 * freeze still applies. Run and Tick also reach Maintain, which releases the freeze when the bound
 * ZNet, session generation, authority, module or settings no longer match, or when GlobalTimeState
 * says the owner left or lost rights. The state, the bound ZNet and the generation are shared by
 * all of these, and Shutdown clears them and removes the patch.
 */
using System;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Commands;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Integration;
using ZalraRia.Thing.Moderation;
using ZalraRia.Thing.WorldAdmin;
using HarmonyLib;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Thing.Runtime {
    /// <summary>Sets the server's time of day and can hold it frozen.</summary>
    public static class ThingTime {
        private static readonly GlobalTimeState state = new GlobalTimeState();
        private static Harmony harmony;
        /// <summary>
        /// The ZNet instance the freeze was set on; the prefix ignores any other instance, and
        /// Maintain releases the freeze when the current instance differs.
        /// </summary>
        private static ZNet bound;
        /// <summary>
        /// Session generation captured when time was set, -1 before that; a later mismatch with the
        /// live session releases the freeze.
        /// </summary>
        private static long generation = -1;
        /// <summary>Whether a temporary time freeze is being maintained.</summary>
        public static bool Frozen { get { return state.Frozen; } }
        /// <summary>Installs the server clock guard.</summary>
        internal static void Initialize() {
            harmony = new Harmony("com.cyribex.thing.global-time");
            harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.UpdateNetTime)),
                prefix: new HarmonyMethod(typeof(ThingTime), nameof(BeforeClock)));
        }
        private static void BeforeClock(ZNet __instance, ref float dt) {
            // Setting dt to 0 stops net time advancing for this update; Maintain runs last in the
            // condition and may release the freeze instead, leaving dt untouched.
            if (state.Frozen && ReferenceEquals(__instance, bound) && Maintain()) dt = 0f;
        }
        private static bool Maintain() {
            ZNet net = ZNet.instance;
            if (!state.Frozen) return false;
            // Any failed check means the freeze's context is gone, so it is dropped without an
            // audit entry.
            if (!Plugin.Ready || net == null || !net.IsServer() || !ReferenceEquals(net, bound)
                || generation != CruciblePlugin.Session.Generation || !CruciblePlugin.Session.AuthorityReady
                || !ThingModules.Active(ThingModule.WorldTools) || Plugin.Settings == null) { state.Release(); bound = null; return false; }
            // ShouldRelease gets a presence test (a ready, connected peer whose host name equals
            // the id), a rights test (native admin or a GlobalTime permission) and the
            // release-on-leave setting; GlobalTimeState decides how these combine.
            bool release = state.ShouldRelease(id => net.GetPeers().Any(peer => peer != null && peer.IsReady()
                && peer.m_rpc != null && peer.m_rpc.IsConnected() && peer.m_socket?.GetHostName() == id),
                id => net.IsAdmin(id) || AdminPermissions.Covers(ThingAccess.Of(id), ThingAction.GlobalTime),
                Plugin.Settings.Get(ThingSettings.World.GlobalTimeReleaseOnLeave));
            if (release) {
                // The release is logged under the stored owner id with an empty name, since no
                // live actor triggered it.
                ThingServer.Audit(new Actor(state.SetBy, ""), ThingAction.ReleaseTime, default,
                    AuditOutcome.Done, "time freeze owner left or lost admin rights");
                state.Release();
                bound = null;
                return false;
            }
            return true;
        }
        internal static void Tick() { if (state.Frozen) Maintain(); }

        internal static string Run(ParsedCommand command, Actor admin, bool localAuthority) {
            ZNet net = ZNet.instance; EnvMan env = EnvMan.instance;
            // Local authority skips the admin check; otherwise the caller must be a native admin
            // or hold a permission covering the command's action.
            if (!Plugin.Ready || net == null || !net.IsServer() || !ThingServer.Active || !CruciblePlugin.Session.AuthorityReady
                || !ThingModules.Active(ThingModule.WorldTools) || env == null
                || (!localAuthority && !net.IsAdmin(admin.Id) && !AdminPermissions.Covers(ThingAccess.Of(admin.Id), command.Action)))
                return ThingText.Text("time_unavailable");
            if (command.Action == ThingAction.ReleaseTime) {
                state.Release();
                bound = null;
                ThingServer.Audit(admin, ThingAction.ReleaseTime, default, AuditOutcome.Done, "global time resumed");
                return ThingText.Text("time_resumed");
            }
            double? target = TimeOfDay.Parse(command.Text);
            // A failed parse yields null here and the command reports unavailable; otherwise
            // AtCurrentDay combines current net seconds, the day length and the target into the
            // net time to set.
            double? netTime = target.HasValue ? TimeOfDay.AtCurrentDay(net.GetTimeSeconds(), env.m_dayLengthSec, target.Value) : null;
            if (!netTime.HasValue) return ThingText.Text("time_unavailable");
            net.SetNetTime(netTime.Value);
            // Local commands record an empty owner id; a non-freeze command still goes through
            // Apply with Freeze false.
            state.Apply(localAuthority ? "" : admin.Id, target.Value, command.Freeze);
            // Binding the ZNet and generation lets Maintain spot a later session or restart and
            // release the freeze.
            bound = net; generation = CruciblePlugin.Session.Generation;
            ThingServer.Audit(admin, ThingAction.GlobalTime, default, AuditOutcome.Done, command.Freeze ? "global time set and frozen" : "global time set");
            return ThingText.Format(command.Freeze ? "time_frozen" : "time_set", TimeOfDay.Format(target.Value));
        }
        internal static void Shutdown() { state.Release(); bound = null; generation = -1; harmony?.UnpatchSelf(); harmony=null; }
    }
}
