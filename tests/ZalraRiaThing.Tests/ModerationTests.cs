/*
 * Runs the moderation commands against joined players and checks the centre and top-left messages
 * each screen receives, the ledger file, the audit page and the players list. It also writes into
 * ThingServer.Ledger directly to back-date bans and mutes, so expiry is tested without waiting out
 * real time.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;
using ZalraRia.Thing.Moderation;
using ZalraRia.Thing.Runtime;

namespace ZalraRia.Thing.Tests;

public class ModerationTests
{
    /// <summary>
    /// The acting admin on entries written straight into the ledger.
    /// </summary>
    private static readonly Actor Admin = new("host", "Host");

    /// <summary>
    /// Sets the Moderation setting on the loaded plug-in's config. Callers reset it in finally so
    /// other tests keep it off.
    /// </summary>
    private static void KickReasonRequired(bool on) =>
        ((ConfigEntry<bool>)Chainloader.PluginInfos["com.cyribex.thing"].Instance!.Config["Moderation", "Kick Reason Required"]).Value = on;

    [Fact]
    public void WarnShowsAndIsAuditedAndMuteDropsChatUntilUnmuted()
    {
        const string id = "76561190000001001";
        World.Host.Run($"join ModBob {id}");
        var warned = World.Host.Run("thing warn ModBob spam");
        Assert.Contains($"Done: warn ModBob ({id})", warned);
        Assert.Contains("[ModBob] [Center] Warning from an admin: spam", warned);
        // The ledger file gets a tab-separated warn line with id and name, and page 0 of the audit
        // view shows it as done with the reason.
        Assert.Contains($"warn\t{id}\tModBob", File.ReadAllText(ThingPaths.LedgerFile));
        Assert.Contains(World.Host.Run("thing ui-read audit 0"), line => line.EndsWith("| warn\tModBob | Done | spam"));

        Assert.Contains($"Done: mute ModBob ({id})", World.Host.Run("thing mute ModBob 30m spam"));
        // While the player is muted, their chat is dropped and only the sender gets a notice.
        // After unmute the same line goes through.
        var muted = World.Host.Run("chat ModBob hello");
        Assert.DoesNotContain("ModBob: hello", muted);
        Assert.Contains("[ModBob] [Center] You are muted. Your message was not sent.", muted);
        Assert.Contains($"Done: unmute ModBob ({id})", World.Host.Run("thing unmute ModBob"));
        Assert.Contains("ModBob: hello", World.Host.Run("chat ModBob hello"));
        World.Host.Run("leave ModBob");
    }

    [Fact]
    public void KickNeedsAReasonWhenRequiredThenDisconnectsAfterTheNotice()
    {
        World.Host.Run("join ModEve 76561190000001002");
        KickReasonRequired(true);
        try { Assert.Contains("A reason is required.", World.Host.Run("thing kick ModEve")); }
        finally { KickReasonRequired(false); }
        // A name with no joined player gets a not-found reply.
        Assert.Contains("No player found for ModNobody.", World.Host.Run("thing kick ModNobody x"));
        var kicked = World.Host.Run("thing kick ModEve griefing");
        Assert.Contains("[ModEve] [Center] You were kicked: griefing", kicked);
        // The kick notice comes first and the player is still listed. The disconnect follows, so
        // two seconds later they are gone.
        Assert.Contains(World.Host.Run("thing ui-read players 0"), line => line.Contains("ModEve"));
        World.Host.Run("wait 2");
        Assert.DoesNotContain(World.Host.Run("thing ui-read players 0"), line => line.Contains("ModEve"));
    }

    [Fact]
    public void BanRefusesTheNextJoinUntilUnbannedAndTempBansAndMutesLiftWhenTheyEnd()
    {
        const string id = "76561190000001003", temp = "76561190000001004";
        World.Host.Run($"join ModCarl {id}");
        Assert.Contains($"Done: ban ModCarl ({id})", World.Host.Run("thing ban ModCarl cheating"));
        World.Host.Run("wait 2");
        Assert.Contains("ModCarl was refused by the server.", World.Host.Run($"join ModCarl {id}"));
        // A ledger that can't be read when the world loads is not saved over, and loads once it can be.
        using (new FileStream(ThingPaths.LedgerFile, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // FileShare.None keeps the ledger unreadable across the unload and reload. Once the
            // stream is disposed, a short wait lets it load, and the earlier ban is still present.
            ThingServer.Unload();
            World.Host.Run("wait 0.1");
            World.Host.Run($"thing tempban {temp} 1m test");
        }
        World.Host.Run("wait 0.1");
        Assert.True(ThingServer.Ledger.Bans.ContainsKey(id));
        Assert.Contains($"Done: unban {id}", World.Host.Run($"thing unban {id}"));
        Assert.DoesNotContain("ModCarl was refused by the server.", World.Host.Run($"join ModCarl {id}"));

        // A temporary ban and a mute whose time has already run out lift on the next tick.
        Assert.Contains($"Done: tempban {temp}", World.Host.Run($"thing tempban {temp} 1m test"));
        // The tempban and mute issued by command are overwritten with entries that began two
        // minutes ago and lasted one. Both have therefore expired, and the next tick lifts them
        // and tells the muted player.
        DateTime past = DateTime.UtcNow.AddMinutes(-2);
        ThingServer.Ledger.Ban(new Actor(temp, ""), Admin, "test", past, TimeSpan.FromMinutes(1));
        World.Host.Run("thing mute ModCarl 1m x");
        ThingServer.Ledger.Mute(new Actor(id, "ModCarl"), Admin, "x", past, TimeSpan.FromMinutes(1));
        Assert.Contains("[ModCarl] [Center] You can chat again.", World.Host.Run("wait 1.5"));
        Assert.False(ThingServer.Ledger.Bans.ContainsKey(temp));
        Assert.DoesNotContain("ModDan was refused by the server.", World.Host.Run($"join ModDan {temp}"));
        World.Host.Run("leave ModCarl");
        World.Host.Run("leave ModDan");
    }

    [Fact]
    public void FrozenPlayerCannotWalkUntilUnfrozen()
    {
        World.Host.Run("join ModFay 76561190000001005");
        var frozen = World.Host.Run("thing freeze ModFay");
        Assert.Contains("[ModFay] [Center] An admin has frozen you in place.", frozen);
        // The player's position must not change after five seconds of walking while frozen, and
        // must change after one second once unfrozen.
        string before = World.Host.Run("where ModFay")[0];
        World.Host.Run("walk ModFay 1 0");
        World.Host.Run("wait 5");
        Assert.Equal(before, World.Host.Run("where ModFay")[0]);
        Assert.Contains("[ModFay] [Center] You can move again.", World.Host.Run("thing unfreeze ModFay"));
        World.Host.Run("walk ModFay 1 0");
        World.Host.Run("wait 1");
        Assert.NotEqual(before, World.Host.Run("where ModFay")[0]);
        World.Host.Run("leave ModFay");
    }

    [Fact]
    public void SayAndSayTopReachEveryScreen()
    {
        World.Host.Run("join ModGus 76561190000001006");
        var said = World.Host.Run("thing say ModHello");
        // say reaches the host's own centre and the joined player's. saytop uses the top-left
        // area.
        Assert.Contains("[Center] ModHello", said);
        Assert.Contains("[ModGus] [Center] ModHello", said);
        Assert.Contains("[ModGus] [TopLeft] ModHi", World.Host.Run("thing saytop ModHi"));
        World.Host.Run("leave ModGus");
    }

    [Fact]
    public void CancelShutdownStopsARunningCountdownOnly()
    {
        Assert.Contains("[Center] The server shuts down in 5 minutes.", World.Host.Run("thing shutdown 5"));
        // A second cancel, with no countdown left, fails.
        Assert.Contains("[Center] The server shutdown was canceled.", World.Host.Run("thing cancelshutdown"));
        Assert.Contains("Failed: no shutdown is running", World.Host.Run("thing cancelshutdown"));
    }

    [Fact]
    public void HelpSaveAndSeedAnswer()
    {
        Assert.StartsWith("Thing commands:", World.Host.Run("thing help")[0]);
        Assert.Contains("[TopLeft] World saved", World.Host.Run("thing save"));
        Assert.Contains("World seed: Seedling", World.Host.Run("thing seed"));
    }
}
