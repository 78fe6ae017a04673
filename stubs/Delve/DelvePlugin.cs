// Stand-in for the maker's other plug-in that provides the "cyribex.delve.admin" capability (dungeon and resource regeneration), not that plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using UnityEngine;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using Kit = ZalraRia.Cyribex.Crucible.Plugin;

namespace DelveStandIn
{
    /// <summary>
    /// Regeneration of the world's dungeon locations. Each location whose prefab names a dungeon is a
    /// site for the kinds that dungeon holds; a kind is due once its interval (game days) passed since
    /// the site's last reset (world start at first). Requests mark sites; each frame the requested
    /// sites with no player in their zone are reset (or only logged while the kind is in dry run).
    /// </summary>
    [BepInPlugin(Guid, "Delve", "1.0.0")]
    [BepInDependency(Kit.Guid, "0.3.33")]
    public sealed class DelvePlugin : BaseUnityPlugin
    {
        public const string Guid = "standin.delve";
        const string CapabilityId = "cyribex.delve.admin";
        const int PageRows = 4096;

        /// <summary>Kind, interval in game days (0: only on request).</summary>
        static readonly (string Kind, double Interval)[] Kinds =
        {
            ("FullReset", 0), ("Chests", 3), ("MudPiles", 5), ("FrostCaveCrystals", 5), ("BlackCores", 7),
            ("Morkhalla", 7), ("Hole", 7), ("AncientArmor", 10), ("Obsidian", 10), ("Flametal", 10), ("Ice", 10),
            ("Queen", 14), ("CampSpawners", 1), ("DungeonSpawners", 1),
        };

        /// <summary>Location prefab prefix, the kinds its site holds (first match wins). Sites without FullReset lie on the surface (nature).</summary>
        static readonly (string Prefix, string[] Kinds)[] Locations =
        {
            ("SunkenCrypt", new[] { "FullReset", "Chests", "MudPiles", "DungeonSpawners" }),
            ("Crypt", new[] { "FullReset", "Chests", "DungeonSpawners" }),
            ("TrollCave", new[] { "FullReset", "Chests", "DungeonSpawners" }),
            ("MountainCave", new[] { "FullReset", "Chests", "FrostCaveCrystals", "DungeonSpawners" }),
            ("Mistlands_DvergrTownEntrance", new[] { "FullReset", "Chests", "BlackCores" }),
            ("Mistlands_DvergrBossEntrance", new[] { "FullReset", "Queen" }),
            ("GoblinCamp", new[] { "CampSpawners" }),
            ("Mistlands_Giant", new[] { "AncientArmor" }),
        };

        readonly HashSet<string> dryRun = new HashSet<string>();
        readonly Dictionary<string, double> lastReset = new Dictionary<string, double>();
        readonly HashSet<string> requested = new HashSet<string>();
        readonly List<string> actions = new List<string>();
        ProductRegistration? registration;

        sealed class Site
        {
            public string Id = "", Name = "";
            public Vector2i Zone;
            public Vector3 Position;
            public string[] Kinds = Array.Empty<string>();
            public bool Dungeon => Kinds.Contains("FullReset");
        }

        void Start()
        {
            registration = Kit.Services.Register(new ProductMetadata(Guid, "Delve", new Version(1, 0, 0), DelveAdminContract.ContractVersion,
                DelveAdminContract.ContractVersion, MultiplayerPolicy.Optional, "Delve"));
            registration.AddCapability<Func<string, IReadOnlyList<string>, Tuple<bool, IReadOnlyList<string>>>>(CapabilityId,
                DelveAdminContract.ContractVersion, Run);
        }

        void OnDestroy() => registration?.Dispose();

        /// <summary>One guarded evaluation of every requested site per frame.</summary>
        void Update()
        {
            if (requested.Count == 0 || ZNet.instance == null) return;
            double now = Now();
            List<Site> sites = Sites();
            foreach (string key in requested.ToList())
            {
                string kind = key.Split('|')[0];
                Site? site = sites.FirstOrDefault(s => s.Id == key.Split('|')[1]);
                if (site == null) { requested.Remove(key); continue; }
                if (PlayersInside(site)) continue;
                requested.Remove(key);
                if (dryRun.Contains(kind)) { Log("dry run: " + kind + " at " + Label(site) + " would be reset"); continue; }
                foreach (string reset in kind == "FullReset" ? site.Kinds : new[] { kind }) lastReset[reset + "|" + site.Id] = now;
                Log(kind + " at " + Label(site) + " reset");
            }
        }

        Tuple<bool, IReadOnlyList<string>> Run(string operation, IReadOnlyList<string> arguments)
        {
            var named = arguments.Where(a => a.Contains('=')).ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1));
            var plain = arguments.Where(a => !a.Contains('=')).ToList();
            string caller = named.TryGetValue("caller", out string? uid) && uid.Length > 0 ? "peer " + uid : "host";
            int from = named.TryGetValue("from", out string? offset) && int.TryParse(offset, NumberStyles.Integer, CultureInfo.InvariantCulture, out int at) ? at : 0;
            switch (operation)
            {
                case "status":
                    return Reply(new[] { "version\t" + Version() }.Concat(Kinds.Select(k => KindLine(k.Kind, k.Interval))));
                case "dry_run" when plain.Count == 2 && named.TryGetValue("version", out string? version):
                    if (!Kinds.Any(k => k.Kind == plain[0])) return Reply("unknown");
                    if (version != Version()) return Reply("stale");
                    if (plain[1] == "on") dryRun.Add(plain[0]); else dryRun.Remove(plain[0]);
                    Log("dry run " + plain[1] + " for " + plain[0] + " by " + caller);
                    return Reply("saved");
                case "actions":
                    return Reply(Enumerable.Reverse(actions));
                case "sites" or "nature" when plain.Count == 2 && TryPoint(plain[0], plain[1], out Vector3 point):
                    return Reply(Sites().Where(s => s.Dungeon == (operation == "sites"))
                        .SelectMany(s => s.Kinds.Select(kind => SiteLine(s, kind, point))).Skip(from).Take(PageRows));
                case "request":
                {
                    List<Site> sites = Sites();
                    var targets = plain.Where(kind => sites.Any(s => s.Kinds.Contains(kind))).Distinct().ToList();
                    bool inside = sites.Any(s => targets.Any(s.Kinds.Contains) && PlayersInside(s));
                    foreach (string kind in targets)
                        foreach (Site site in sites.Where(s => s.Kinds.Contains(kind))) requested.Add(kind + "|" + site.Id);
                    string outcome = inside ? "PlayersInside" : "Allowed";
                    Log("request " + (targets.Count == 0 ? "(nothing)" : string.Join(", ", targets)) + " by " + caller + ": " + outcome);
                    return Reply(string.Join("\t", new[] { "requested", outcome }.Concat(targets)));
                }
                case "nearest":
                {
                    if (plain.Count != 2 || !TryPoint(plain[0], plain[1], out Vector3 point)) return Reply("position_unknown");
                    Site? site = Sites().Where(s => s.Dungeon).OrderBy(s => Distance(s, point)).FirstOrDefault();
                    if (site == null) return Reply("none");
                    if (!requested.Add("FullReset|" + site.Id)) return Reply("refused\tAlreadyRequested");
                    string outcome = PlayersInside(site) ? "PlayersInside" : "Allowed";
                    Log("nearest " + Label(site) + " queued by " + caller + (named.TryGetValue("platform", out string? platform) ? " (" + platform + ")" : "") + ": " + outcome);
                    return Reply("queued\t" + Label(site) + "\t" + outcome);
                }
                case "surface_nature" or "surface_resources" when plain.Count >= 4 && TryPoint(plain[0], plain[2], out Vector3 point):
                {
                    const float radius = 256f;
                    var near = Sites().Where(s => !s.Dungeon && Distance(s, point) <= radius).ToList();
                    string what = operation == "surface_nature" ? "nature" : "surface resources";
                    foreach (Site site in near) foreach (string kind in site.Kinds) requested.Add(kind + "|" + site.Id);
                    string line = "Delve: " + what + " around " + Number(point.x) + ", " + Number(point.z) + " requested by " + string.Join(" ", plain.Skip(3)) +
                        ": " + near.Count + " surface site(s) within " + Number(radius) + " m" + (near.Count > 0 ? " (" + string.Join(", ", near.Select(Label)) + ")" : "") + ".";
                    Log(what + " around " + Number(point.x) + ", " + Number(point.z) + " by " + caller + ": " + near.Count + " site(s)");
                    return Reply(line);
                }
                default:
                    return new Tuple<bool, IReadOnlyList<string>>(false, new[] { "unknown operation " + operation });
            }
        }

        /// <summary>The world's locations that hold a regeneration kind, keyed by their zone.</summary>
        static List<Site> Sites()
        {
            var sites = new List<Site>();
            if (ZoneSystem.instance == null) return sites;
            foreach (KeyValuePair<Vector2i, ZoneSystem.LocationInstance> pair in ZoneSystem.instance.m_locationInstances)
            {
                string name = pair.Value.m_location?.m_prefabName ?? "";
                string[]? kinds = Locations.FirstOrDefault(l => name.StartsWith(l.Prefix, StringComparison.Ordinal)).Kinds;
                if (kinds == null) continue;
                sites.Add(new Site
                {
                    Id = pair.Key.x.ToString(CultureInfo.InvariantCulture) + "_" + pair.Key.y.ToString(CultureInfo.InvariantCulture),
                    Name = name, Zone = pair.Key, Position = pair.Value.m_position, Kinds = kinds,
                });
            }
            return sites;
        }

        /// <summary>kind, name, dry run, checked, sites, due, requested, waiting, unknown, interval, unit, scheduled, guarded, note.</summary>
        string KindLine(string kind, double interval)
        {
            List<Site> sites = Sites().Where(s => s.Kinds.Contains(kind)).ToList();
            int due = sites.Count(s => interval > 0 && Elapsed(kind, s) >= interval);
            int asked = sites.Count(s => requested.Contains(kind + "|" + s.Id));
            int unknown = interval > 0 ? 0 : sites.Count;
            return string.Join("\t", "kind", kind, Flag(dryRun.Contains(kind)), Flag(sites.Count > 0), sites.Count.ToString(CultureInfo.InvariantCulture),
                due.ToString(CultureInfo.InvariantCulture), asked.ToString(CultureInfo.InvariantCulture),
                (sites.Count - due - unknown).ToString(CultureInfo.InvariantCulture), unknown.ToString(CultureInfo.InvariantCulture),
                Number(interval), "days", Flag(interval > 0), "1", sites.Count == 0 ? "no site in this world" : "");
        }

        /// <summary>site, kind, id, name, requested, due, remaining (empty: unknown), unit, distance, dry run.</summary>
        string SiteLine(Site site, string kind, Vector3 from)
        {
            double interval = Kinds.First(k => k.Kind == kind).Interval;
            double remaining = interval - Elapsed(kind, site);
            return string.Join("\t", "site", kind, site.Id, site.Name, Flag(requested.Contains(kind + "|" + site.Id)), Flag(interval > 0 && remaining <= 0),
                interval > 0 ? Number(Math.Max(0, remaining)) : "", "days", Number(Distance(site, from)), Flag(dryRun.Contains(kind)));
        }

        /// <summary>The settings the dry-run switches were read against: changes with every switch.</summary>
        string Version()
        {
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join(",", Kinds.Select(k => k.Kind + "=" + Flag(dryRun.Contains(k.Kind))))));
            return string.Concat(hash.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        double Elapsed(string kind, Site site) => Now() - (lastReset.TryGetValue(kind + "|" + site.Id, out double at) ? at : 0);

        static double Now() => ZNet.instance.GetTimeSeconds() / (EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800);

        static bool PlayersInside(Site site) => Player.s_players.Any(p => p && ZoneSystem.GetZone(p.transform.position).Equals(site.Zone));

        static float Distance(Site site, Vector3 point) => Utils.DistanceXZ(site.Position, point);

        static bool TryPoint(string x, string z, out Vector3 point)
        {
            bool ok = float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out float px)
                & float.TryParse(z, NumberStyles.Float, CultureInfo.InvariantCulture, out float pz);
            point = new Vector3(px, 0, pz);
            return ok && !float.IsNaN(px) && !float.IsInfinity(px) && !float.IsNaN(pz) && !float.IsInfinity(pz);
        }

        void Log(string text) => actions.Add("day " + Number(Now()) + ": " + text);

        static string Label(Site site) => site.Name + " " + site.Id;

        static string Flag(bool value) => value ? "1" : "0";

        static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        static Tuple<bool, IReadOnlyList<string>> Reply(params string[] lines) => Reply((IEnumerable<string>)lines);

        static Tuple<bool, IReadOnlyList<string>> Reply(IEnumerable<string> lines) => new Tuple<bool, IReadOnlyList<string>>(true, lines.ToList());
    }
}
