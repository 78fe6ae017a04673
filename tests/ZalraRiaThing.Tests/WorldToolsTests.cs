/*
 * Exercises the world-admin commands (terrain reset, drop removal, ward override, teleports, time
 * of day, pickup radius and their hotkeys) through the host console. Results are checked both in
 * the printed lines and in the game state itself: heightmap flags, ItemDrop instances, player
 * positions, the clock and the player's pickup range. Each test works at its own coordinates, so
 * one test's terrain edits, drops and wards stay outside another's radius. Terrain and drop
 * removal print a preview first and act only on confirm. The last test reaches the plugin from
 * outside through the capability registry, the way another plug-in would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Runtime;
using ZalraRia.Thing.WorldAdmin;
using Plugin = ZalraRia.Thing.Runtime.Plugin;

namespace ZalraRia.Thing.Tests;

public class WorldToolsTests
{
    private static IReadOnlyList<string> Run(string line) => World.Host.Run(line);

    /// <summary>
    /// The host's own Player, read to check the pickup range the commands set.
    /// </summary>
    private static Player HostPlayer => StandIn.As(null, () => Player.m_localPlayer)!;

    /// <summary>
    /// Parses "name is at x z" into a point with y set to 0; for example "host is at 150.5 -3"
    /// gives (150.5, 0, -3).
    /// </summary>
    private static Vector3 At(string name)
    {
        string line = Run("where " + name).Single(l => l.StartsWith(name + " is at "));
        // Skips the name plus " is at ", which is 7 characters.
        string[] parts = line.Substring(name.Length + 7).Split(' ');
        // Invariant culture keeps the decimal point parsing the same on any machine locale.
        return new Vector3(float.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), 0,
            float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A point counts as edited only if a terrain compiler covers it and its height flag at that
    /// vertex is set; with no compiler it is untouched.
    /// </summary>
    private static bool Modified(Vector3 point)
    {
        Heightmap map = Heightmap.FindHeightmap(point)!;
        TerrainComp? compiler = TerrainComp.FindTerrainCompiler(point);
        return compiler != null && compiler.m_modifiedHeight[map.VertexIndex(point)];
    }

    [Fact]
    public void TerrainPreviewConfirmClearsTheEditAndCancelDropsThePreview()
    {
        Run("move host 300 -300");
        // The dig at x 301 lies 1 m from the host, well inside the 5 m radius used below.
        Run("dig 301 -300 2 1");
        Assert.True(Modified(new Vector3(301, 0, -300)));
        Assert.Contains("Terrain reset preview, radius 5 m. Type thing terrain confirm to reset it.", Run("thing terrain 5"));
        Assert.Contains(Run("thing terrain confirm"), l => l.StartsWith("Terrain reset done, "));
        Assert.False(Modified(new Vector3(301, 0, -300)));

        Run("thing terrain 5");
        // After cancel, a confirm gets the same reply as a preview that timed out.
        Assert.Contains("Terrain reset canceled.", Run("thing terrain cancel"));
        Assert.Contains("The terrain preview has expired.", Run("thing terrain confirm"));
    }

    [Fact]
    public void TerrainPreviewOfANonAdminRefusesWhereAnotherPlayersPieceStands()
    {
        Run("join WorldBuilder 76561190000003001");
        Run("join WorldDigger 76561190000003002");
        Run("move WorldDigger 700 700");
        // The hut stands 2 m from WorldDigger, inside the 5 m radius, and belongs to another
        // player.
        Run("piece hut 702 700 WorldBuilder");
        // The refusal can arrive a little later, so the output of a short wait is searched as
        // well.
        Assert.Contains("Built pieces stand in the terrain area.", Run("as WorldDigger thing terrain 5").Concat(Run("wait 0.3")));
    }

    [Fact]
    public void DropsPreviewCountsAndConfirmRemovesThem()
    {
        Run("move host -400 400");
        Run("drop Wood -398 401");
        Run("drop Stone -401 398 3");
        // The count is 2 for the two drop commands, so the trailing 3 on the stone drop does not
        // add to the count.
        Assert.Contains("2 dropped items within 50 m. Type thing drops confirm to remove them.", Run("thing drops"));
        Assert.Contains("Removed 2 dropped items.", Run("thing drops confirm"));
        // The `d &&` check uses Unity's object test to skip instances that have already been
        // destroyed.
        Assert.DoesNotContain(ItemDrop.s_instances, d => d && Utils.DistanceXZ(d.transform.position, new Vector3(-400, 0, 400)) < 10);
    }

    [Fact]
    public void WardOverrideLetsTheHostThroughAForeignWardUntilTurnedOff()
    {
        Run("join WorldWarden 76561190000003003");
        Run("move host 500 -500");
        Run("ward 504 -500 WorldWarden");
        // Lies 2 m from the ward of another player, so the host is denied access here without the
        // override.
        var inside = new Vector3(502, 0, -500);
        bool Access() => StandIn.As(null, () => PrivateArea.CheckAccess(inside));
        Assert.False(Access());
        // The override message can arrive after the command returns, so the output of a short wait
        // is searched too.
        Assert.Contains("Ward override on.", Run("thing ward on").Concat(Run("wait 0.5")));
        Assert.True(Access());
        Assert.Contains("Ward override off.", Run("thing ward off").Concat(Run("wait 0.5")));
        Assert.False(Access());
    }

    [Fact]
    public void GotoPutsTheHostAtThePlayerAndBringPutsThePlayerAtTheHost()
    {
        Run("join WorldTraveller 76561190000003004");
        Run("move host 0 0");
        Run("move WorldTraveller 150 150");
        Assert.Contains("Teleport accepted.", Run("thing goto WorldTraveller"));
        Run("wait 2");
        // After goto the host must be within 10 m of the player.
        Assert.True(Vector3.Distance(At("host"), new Vector3(150, 0, 150)) < 10);

        Run("move host 0 0");
        Assert.Contains("Teleport accepted.", Run("thing bring WorldTraveller"));
        Run("wait 2");
        // After bring the player must be within 1 m of the host.
        Assert.True(Vector3.Distance(At("WorldTraveller"), At("host")) < 1);
    }

    [Fact]
    public void BringWaitsForTheTargetWhenConfirmationIsOn()
    {
        Run("join WorldAsked 76561190000003005");
        Run("move WorldAsked -150 150");
        ConfigEntryBase confirm = Plugin.Settings!.Entry(ThingSettings.Moderation.TeleportNeedsTargetConfirmation);
        confirm.BoxedValue = true;
        try
        {
            // With confirmation on, bring only asks the player.
            Assert.Contains("Waiting for the player to accept.", Run("thing bring WorldAsked"));
            Run("wait 2");
            // Nobody accepts, so after two seconds the player is still within 1 m of where they
            // started.
            Assert.True(Vector3.Distance(At("WorldAsked"), new Vector3(-150, 0, 150)) < 1);
        }
        finally { confirm.BoxedValue = false; }
    }

    [Fact]
    public void TimeSetsNoonAndAFreezeHoldsUntilResumed()
    {
        // Game time modulo the day length, as a fraction of a day: 0 is midnight and 0.5 is noon.
        double Fraction() => ZNet.instance.GetTimeSeconds() % EnvMan.instance!.m_dayLengthSec / EnvMan.instance.m_dayLengthSec;
        Assert.Contains("Time of day set to 12:00.", Run("thing time noon"));
        Assert.InRange(Fraction(), 0.499, 0.51);

        Assert.Contains("Time of day set to 06:30 and frozen.", Run("thing time 06:30 freeze"));
        Run("wait 60");
        // 06:30 is 6.5 / 24 ≈ 0.2708 of a day, and a frozen clock must stay within 0.0001 of it
        // through 60 seconds.
        Assert.InRange(Fraction(), 6.5 / 24 - 0.0001, 6.5 / 24 + 0.0001);

        Assert.Contains("Time of day runs again.", Run("thing resumetime"));
        Run("wait 60");
        // Once resumed, 60 seconds must move the clock on by 0.03 to 0.04 of a day, which holds
        // for a day length of 1500 to 2000 seconds.
        Assert.InRange(Fraction(), 6.5 / 24 + 0.03, 6.5 / 24 + 0.04);
    }

    [Fact]
    public void PickupRadiusIsSetAndReset()
    {
        Assert.Contains("Pickup radius set to 5 m.", Run("thing pickup 5"));
        Assert.Equal(5f, HostPlayer.m_autoPickupRange);
        Assert.Contains("Pickup radius reset to 2 m.", Run("thing pickup reset"));
        Assert.Equal(2f, HostPlayer.m_autoPickupRange);
    }

    [Fact]
    public void HotkeysFromTheSettingsToggleTheWardAndPreviewDrops()
    {
        // The shortcuts are changed at runtime, so the key commands below must use the new values
        // without a restart.
        Plugin.Settings!.Shortcut(ThingSettings.Hotkeys.WardOverride).Value = KeyboardShortcut.Deserialize("LeftControl + F9");
        Plugin.Settings.Shortcut(ThingSettings.Hotkeys.RemoveDrops).Value = KeyboardShortcut.Deserialize("F10");
        Run("move host 400 -400");
        Run("drop Wood 405 -400");
        Assert.Contains("Ward override on.", Run("key LeftControl + F9").Concat(Run("wait 0.5")));
        Assert.Contains("Ward override off.", Run("key LeftControl + F9").Concat(Run("wait 0.5")));
        // Only the one wood drop, 5 m from the host, falls inside the 50 m preview.
        Assert.Contains("1 dropped items within 50 m. Type thing drops confirm to remove them.", Run("key F10").Concat(Run("wait 0.3")));
        // Cancels the preview so it does not carry over into other tests.
        Run("thing drops cancel");
    }

    [Fact]
    public void AnotherPlugInGetsTheLocationsAndWritesTheHexSpawnAuditLine()
    {
        // The link names the capability by id and version and fixes the delegate type it must
        // resolve to.
        var poi = new CapabilityLink<Func<CancellationToken, Task<IReadOnlyList<Tuple<string, float, float, float, bool>>>>>(PoiData.CapabilityId, PoiData.Version);
        Assert.True(poi.TryGet(ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities, out var read));
        Task<IReadOnlyList<Tuple<string, float, float, float, bool>>> locations = read(CancellationToken.None);
        // Waits in 0.1-second steps, up to two seconds, so the game can finish the read before the
        // result is taken.
        for (int i = 0; i < 20 && !locations.IsCompleted; i++) Run("wait 0.1");
        Assert.Contains(locations.Result, l => l.Item1 == "Eikthyrnir");

        var hex = new CapabilityLink<Action<string, string, string, int, int, int, bool, bool>>(HexSpawnAudit.CapabilityId, HexSpawnAudit.Version);
        Assert.True(hex.TryGet(ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities, out var write));
        // Written as another plug-in would; the test then expects the creature's name in one of
        // the plugin's data files.
        write("76561190000003006", "creature", "WorldTestTroll", 2, 2, 1, false, true);
        Assert.Contains(Directory.GetFiles(ThingPaths.DataFolder).SelectMany(File.ReadAllLines), l => l.Contains("WorldTestTroll"));
    }
}
