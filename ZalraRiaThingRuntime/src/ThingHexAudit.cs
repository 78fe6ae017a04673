/*
 * Registers a capability through which another module reports hex spawn attempts, and writes each
 * accepted report to the server audit log. Write drops a report unless the game runs as an active
 * server with authority ready and the product active, and HexSpawnAudit.Valid accepts its values.
 */
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Moderation;
using System;

namespace ZalraRia.Thing.Runtime;

internal static class ThingHexAudit
{
    internal static void Initialize(ProductRegistration registration) => registration.AddCapability<Action<string, string, string, int, int, int, bool, bool>>(
        "cyribex.thing.hex_spawn_audit", HexSpawnAudit.Version, Write);
    private static void Write(string actor, string kind, string prefab, int requested, int created, int level, bool tame, bool accepted)
    {
        var z = ZNet.instance;
        if (!Plugin.Ready || z == null || !z.IsServer() || !ThingServer.Active || !ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady
            || !ThingModules.ProductActive(out _) || !HexSpawnAudit.Valid(actor, kind, prefab, requested, created, level, accepted)) return;
        // The actor name is wrapped with an empty second field; HexSpawnAudit derives both the
        // outcome and the detail text from the reported counts.
        ThingServer.Audit(new Actor(actor, ""), ThingAction.HexSpawn, default, HexSpawnAudit.Outcome(requested, created, accepted),
            HexSpawnAudit.Detail(kind, prefab, requested, created, level, tame));
    }
}
