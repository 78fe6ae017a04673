using System;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Integration;
using UnityEngine;

namespace ZalraRia.Thing.Runtime;

/// <summary>
/// Resolution of the step-aside decision into the presentation each surface
/// needs: ldrunes localized entries and a console line per stepped-aside
/// module, announced on the player's first playable load of a session.
/// The declaration runs over the static <see cref="ModuleStepAside.Sources"/>
/// list; the decision is made from the plugins present at Start.
/// </summary>
public static class ThingModules
{
    // ldrunes translates module-shaped announcement keys under this product.
    private const string TranslationProduct = "thing";
    private static ModuleStepAsideDecision? stepAside;

    public static ModuleStepAsideDecision StepAside
    {
        get
        {
            // Before Decide has run, or after Reset, the fallback decides over no installed
            // plugins, so no module counts as stepped aside.
            return stepAside ?? ModuleStepAside.Decide(Enumerable.Empty<InstalledPlugin>());
        }
    }

    /// <summary>
    /// Declares the step-aside sources once, computes the step-aside decision
    /// from the plugins present at Start and logs each stepped-aside module.
    /// </summary>
    public static void Decide(CyribexLog log)
    {
        // Declaring only when no sources are on record for this Guid keeps a second Decide call in
        // the same process from declaring them twice.
        if (!Cyribex.Crucible.Plugin.Services.StepAside.Declared(Plugin.Guid).Any())
        {
            CyribexStepAside.Declare(Plugin.Guid, Plugin.Name,
                ModuleStepAside.Sources.Select(s => new SourceMod(s.Guid, s.Name)));
        }

        // The decision is made from the chainloader's plugin list at Start, once plugin discovery
        // is complete; plugins loaded later are not seen.
        stepAside = ModuleStepAside.Decide(BepInEx.Bootstrap.Chainloader.PluginInfos.Values
            .Select(p => new InstalledPlugin(p.Metadata.GUID, p.Metadata.Name)));

        foreach (var notice in stepAside.Notices)
        {
            log.Info("Thing " + notice.Module.ToString().ToLowerInvariant() + " module steps aside: " + notice.SourceName + " is installed.");
        }
    }

    /// <summary>
    /// Whether modules may act, read on entry so toggling the kit off in-game
    /// stops every loop on the next pass.
    /// </summary>
    public static bool ProductActive(out ConfigBlockReason reason)
    {
        // The default holds when Plugin.Ready is false and short-circuits the kit query, so
        // callers always get a reason along with false.
        reason = ConfigBlockReason.ActiveSyncLost;
        return Plugin.Ready && CyribexAuthority.ProductActive(Plugin.Guid, out reason);
    }

    /// <summary>Whether a hosted module should act now: the kit permits it and Thing has not stepped aside for the module.</summary>
    public static bool Active(ThingModule module)
    {
        // Settings is null before Awake binds it and after Shutdown, and every module is then
        // treated as inactive.
        if (Plugin.Settings == null) return false;
        return ProductActive(out _) && !StepAside.SteppedAside(module);
    }

    private static long noticedSession = -1;
    private static long offNoticedSession = -1;

    /// <summary>
    /// Per-frame announcement driver: on the first playable load of a session
    /// the stepped-aside inventory is surfaced through ldrunes, and a kit
    /// turned off is announced once per session.
    /// </summary>
    public static void Tick(CyribexLog log)
    {
        // Notices wait for a local player, so they land on the first playable load rather than on
        // the main menu.
        if (!Plugin.Ready || Player.m_localPlayer == null) return;

        var session = Cyribex.Crucible.Plugin.Session;

        // Keying on the session generation announces once per session; a new generation announces
        // the same notices again.
        if (stepAside is { Any: true } && noticedSession != session.Generation)
        {
            // The generation is recorded before reporting, so an exception while reporting is not
            // retried every frame.
            noticedSession = session.Generation;
            foreach (var notice in stepAside.Notices)
            {
                CyribexStepAside.ReportModule(Plugin.Guid, notice.Module.ToString().ToLowerInvariant(),
                    new SourceMod(notice.SourceGuid, notice.SourceName), TranslationProduct, notice.Key);
            }
        }

        // The kit turns itself off only at a moment the player can be told why.
        if (offNoticedSession != session.Generation && session.AuthorityReady
            && !ProductActive(out var offReason) && offReason is ConfigBlockReason.ProductDisabled or ConfigBlockReason.AncestorDisabled)
        {
            offNoticedSession = session.Generation;
            var text = ThingText.Text(offReason == ConfigBlockReason.ProductDisabled ? "off_no_crucible" : "off_no_thing");
            ThingText.Centre(text, log);
            log.Info(text);
        }
    }

    /// <summary>Forgets all process state.</summary>
    public static void Reset()
    {
        // Returning the counters to -1 lets the next session announce again after a restart in the
        // same process.
        stepAside = null;
        noticedSession = -1;
        offNoticedSession = -1;
    }
}
