/*
 * Drives the regeneration and reset console verbs through World.Host.Run, which returns the lines
 * the command printed, while a DelvePlugin is loaded. Page replies start with a THING_UI_PAGE
 * header line of tab-separated fields, the fifth being the source hash that a save must quote.
 */
using System.Linq;
using BepInEx.Bootstrap;
using DelveStandIn;
using Xunit;

namespace ZalraRia.Thing.Tests;

public class DelveTests
{
    [Fact]
    public void RegenerationPageListsKindsDueAndNearestSites()
    {
        var kinds = World.Host.Run("thing regeneration kinds 0");
        Assert.StartsWith("THING_UI_PAGE\tdelve\t0\t14\t", kinds[0]);
        Assert.Contains(kinds, line => line.StartsWith("dry_") && line.Contains("\tChests\tChests\tLast check: "));
        Assert.Contains(World.Host.Run("thing regeneration due 0"), line => line.StartsWith("site\tDungeonSpawners:") && line.Contains("| due |"));
        var nearest = World.Host.Run("thing regeneration nearest 0");
        Assert.StartsWith("THING_UI_PAGE\tdelve_nearest\t0\t10", nearest[0]);
        Assert.Contains(nearest, line => line.StartsWith("site\tChests:") && line.Contains(" m | Dry run: "));
    }

    [Fact]
    public void RegenerationDryRunSavesWithTheCurrentHashAndRefusesAStaleOne()
    {
        // A dry-run toggle must quote the current hash. After the first save the old hash is
        // refused as stale, and only a freshly read one is accepted.
        string hash = World.Host.Run("thing regeneration kinds 0")[0].Split('\t')[4];
        Assert.Contains("Message saved.", World.Host.Run("thing regeneration dryrun MudPiles on " + hash));
        Assert.Contains(World.Host.Run("thing regeneration kinds 0"), line => line.StartsWith("dry_on\tMudPiles\t"));
        Assert.Contains("The message changed meanwhile. Refresh and try again.", World.Host.Run("thing regeneration dryrun MudPiles off " + hash));
        string current = World.Host.Run("thing regeneration kinds 0")[0].Split('\t')[4];
        Assert.Contains("Message saved.", World.Host.Run("thing regeneration dryrun MudPiles off " + current));
    }

    [Fact]
    public void RegenerateRequestsAKindAndNatureAroundTheCaller()
    {
        // The reply names the kind, and the actions page lists the request under the caller's id,
        // host. The nature kind is reported around the caller, with the caller's name.
        Assert.Contains(World.Host.Run("thing regenerate DungeonSpawners"), line => line.EndsWith(": DungeonSpawners") && line.StartsWith("Reset requested"));
        Assert.Contains(World.Host.Run("thing regeneration actions 0"), line => line.Contains("request DungeonSpawners by host"));
        Assert.Contains(World.Host.Run("thing regenerate nature"), line => line.StartsWith("Delve: nature around ") && line.Contains("requested by Host"));
    }

    [Fact]
    public void ResetDungeonsNearestQueuesTheNearestSite()
    {
        Assert.Contains(World.Host.Run("thing resetdungeons nearest"), line => line.StartsWith("Reset queued for "));
    }

    [Fact]
    public void ResetResourcesRequestsTheResourceKindsPresent()
    {
        var lines = World.Host.Run("thing resetresources");
        // With no kind given, every resource kind present is requested, here Chests and MudPiles,
        // together with the surface resources around the caller.
        Assert.Contains(lines, line => line.StartsWith("Reset requested") && line.EndsWith(": Chests, MudPiles"));
        Assert.Contains(lines, line => line.StartsWith("Delve: surface resources around "));
    }

    [Fact]
    public void WithoutDelveAVerbNeedsDelve()
    {
        // Destroying the component leaves the verb answering that it needs the plug-in. The
        // finally block adds a new component and waits briefly, so the last assertion and later
        // tests see it loaded again.
        var delve = (DelvePlugin)Chainloader.PluginInfos[DelvePlugin.Guid].Instance!;
        var holder = delve.gameObject;
        UnityEngine.Object.Destroy(delve);
        try
        {
            Assert.Equal("This needs the Delve plug-in.", World.Host.Run("thing regenerate Chests").Single());
        }
        finally
        {
            holder.AddComponent<DelvePlugin>();
            World.Host.Run("wait 0.1");
        }
        Assert.Contains(World.Host.Run("thing regenerate Chests"), line => line.StartsWith("Reset requested"));
    }
}
