/*
 * Drives the admin panel through the host's text commands (key, show, click, type, wait) and
 * checks what it prints, plus the config entries and files the panel changes. Every test starts
 * with Open, which sets the window key in the plugin's ConfigFile and leaves a freshly opened
 * panel on its first tab. Dispose runs after each test and closes the panel from that same tab, so
 * the next test finds it in a known state. All tests share one running host, so any test that adds
 * players, config values, permits or file lines removes them again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

namespace ZalraRia.Thing.Tests;

/// <summary>The admin panel, used as a player would: keys, show, click and type.</summary>
public class PanelTests : IDisposable
{
    /// <summary>
    /// Looked up by plugin id in the chainloader, so entries read or set here are the same objects
    /// the panel shows and edits.
    /// </summary>
    private static ConfigFile Config => Chainloader.PluginInfos["com.cyribex.thing"].Instance!.Config;

    /// <summary>Runs the lines in order and returns everything they printed.</summary>
    private static List<string> Run(params string[] lines) => lines.SelectMany(World.Host.Run).ToList();

    /// <summary>
    /// Each check issues a fresh show command; the panel counts as open only when a printed line
    /// starts with the window title.
    /// </summary>
    private static bool PanelOpen => Run("show").Any(l => l.StartsWith("== Thing_Admin"));

    /// <summary>Sets the admin-window key as the host's .cfg would and opens a fresh panel with it.</summary>
    private static void Open()
    {
        // Set as serialized text, so the key goes through the same parsing as a value read from
        // the .cfg file.
        Config["General", "Admin Window Key"].SetSerializedValue("F7");
        // If an earlier test left the panel open, this press closes it, so the next press opens it
        // rather than toggling it shut.
        if (PanelOpen) Run("key F7");
        // Clicking Tab_people after opening puts the panel on its first tab whichever tab it was
        // last left on.
        Run("key F7", "click Tab_people");
        Assert.True(PanelOpen);
    }

    /// <summary>Leaves the panel closed, on its first tab, for the next test.</summary>
    public void Dispose()
    {
        // Returning to the first tab before closing means the next Open finds the panel as it
        // expects.
        if (PanelOpen) Run("click Tab_people", "key F7");
    }

    [Fact]
    public void HotkeyAndKitMenuOpenThePanelWithItsTabs()
    {
        Open();
        // The selected tab is marked with ">" in the show output.
        Assert.Contains(Run("show"), l => l.EndsWith("Tab_people: > People"));
        Run("key F7");
        Assert.False(PanelOpen);
        // F1 shows a menu whose "thing" entry opens the same panel, which is checked by one of its
        // tabs appearing.
        Assert.Contains(Run("key F1", "show"), l => l.EndsWith("thing: Thing"));
        Run("click thing");
        Assert.Contains(Run("show"), l => l.EndsWith("Tab_server_config: Server config"));
    }

    [Fact]
    public void PlayersPageKicksTheSelectedPlayerAndRefusesAMissingReason()
    {
        // Two players are joined so the kick has to act on the selected row and not on whichever
        // player is listed.
        Run("join PanBob 76561190000008001", "join PanEve 76561190000008002");
        // With a reason required, the first Apply below, made with an empty field, must be
        // refused.
        Config["Moderation", "Kick Reason Required"].SetSerializedValue("true");
        try
        {
            Open();
            var players = Run("show");
            Assert.Contains(players, l => l.EndsWith("Select: PanBob | 76561190000008001"));
            Assert.Contains(players, l => l.EndsWith("Select: PanEve | 76561190000008002"));
            // Selects PanBob, picks kick and applies with Value0 left empty; the refusal is
            // printed indented by two spaces.
            Assert.Contains("  A reason is required.", Run("click PanBob", "click kick", "click Apply", "click Confirm", "show"));
            // Trim drops that indent; once a reason is typed, the done line names both the player
            // and their id.
            Assert.Contains("Done: kick PanBob (76561190000008001)", Run("click kick", "type Value0 Pan griefing", "click Apply", "click Confirm", "show").Select(l => l.Trim()));
            // The two-second wait lets the kick take effect before the list is refreshed.
            Assert.DoesNotContain(Run("wait 2", "click refresh", "show"), l => l.Contains("PanBob"));
        }
        finally
        {
            // The requirement goes back to false and PanEve leaves, so later tests see neither.
            Config["Moderation", "Kick Reason Required"].SetSerializedValue("false");
            Run("leave PanEve");
        }
    }

    [Fact]
    public void ListAndGrantPagesShowWhatTheConsoleMadeAndToggleARight()
    {
        const string permit = "76561190000008003", grant = "76561190000008004";
        // The console creates one permit and one grant before the panel opens, so the pages must
        // show entries made outside the panel.
        Run($"thing permit {permit}", $"thing grant {grant} add");
        try
        {
            Open();
            // A permit row ends with an empty last column.
            Assert.Contains(Run("click players", "show"), l => l.EndsWith($"Select: {permit} | permit | "));
            Assert.Contains(Run("click permitted", "click admins", "show"), l => l.Contains($"Select: {grant} | grant"));
            // The short waits give the panel time to load the selected grant before the world
            // right is toggled.
            Run($"click {grant}", "wait 0.3", "click Grant_world", "wait 0.3");
            // The console, not the panel, confirms that the toggle stored the world right.
            Assert.Contains($"GRANTS\tworld", Run($"thing grant get {grant}"));
        }
        finally { Run($"thing unpermit {permit}", $"thing grant {grant} remove"); }
    }

    [Fact]
    public void ModerationLogListsABanAndUnbansIt()
    {
        // Bans through the console and waits two seconds so the entry reaches the moderation log
        // before the panel reads it.
        Run("join PanMal 76561190000008005", "thing ban PanMal Pan cheating", "wait 2");
        Open();
        Run("click Moderation");
        // The log row carries the actor, the action, the target, the outcome and the reason.
        Assert.Contains(Run("show"), l => l.Contains("Host | ban | audit | PanMal | Done | Pan cheating"));
        Assert.Contains(Run("click ledger", "show"), l => l.Contains("Select: PanMal | ban |"));
        // The unban is reported by id.
        Assert.Contains("Done: unban 76561190000008005", Run("click PanMal", "click unban", "click Confirm", "show").Select(l => l.Trim()));
    }

    [Fact]
    public void MessagesPageSetsTheMotdAndAddsAnAnnouncement()
    {
        // The announcements file the Messages page writes to.
        string file = Path.Combine(Paths.ConfigPath, "Cyribex", "thing", "Thing.Announcements.yml");
        Open();
        try
        {
            // The motd is entered in the panel's first field and must pass Apply and then Confirm
            // before it is saved.
            Run("click Messages", "click motd", "type Value0 Pan welcome", "click Apply", "click Confirm");
            // The message of the day lands in the plugin's config entry.
            Assert.Equal("Pan welcome", Config["Communication", "Message Of The Day"].BoxedValue);
            // An announcement takes two fields, 45 and a text, and is stored as the yml list line
            // "- 45|text".
            Run("click announcements", "click add", "type Value0 45", "type Value1 Pan drink water", "click Apply", "click Confirm");
            Assert.Contains("- 45|Pan drink water", File.ReadAllLines(file));
        }
        finally
        {
            // The current motd is read from the console's tab-separated reply, whose third field
            // is passed back to clear it.
            string motd = Run("thing motd get").First(l => l.StartsWith("THING_MESSAGE\tmotd\t")).Split('\t')[2];
            Run($"thing motd clear {motd}");
            // Only the added line is removed, so other announcements in the file stay.
            File.WriteAllLines(file, File.ReadAllLines(file).Where(l => l != "- 45|Pan drink water"));
        }
    }

    [Fact]
    public void WorldPagePreviewsAndConfirmsTerrainAndDrops()
    {
        // "host is at " is 11 characters long, so Substring(11) leaves "x z", split into the two
        // coordinates.
        string[] at = Run("where host").Single(l => l.StartsWith("host is at ")).Substring(11).Split(' ');
        // Digging and dropping at the host's spot gives both World actions something inside their
        // radius.
        Run($"dig {at[0]} {at[1]} 3 1", $"drop Wood {at[0]} {at[1]} 2");
        Open();
        // A radius of 99 is refused before any preview is made.
        Run("click World", "click terrain", "type Value0 99", "click Apply");
        Assert.Contains("  That input is not valid.", Run("show"));
        // A radius of 6 is accepted and first shows a preview instead of acting.
        Assert.Contains(Run("type Value0 6", "click Apply", "show"), l => l.Contains("Terrain reset preview, radius 6 m."));
        // The result appears in the Confirm click's own output, without a show.
        Assert.Contains(Run("click Confirm"), l => l.StartsWith("Terrain reset done"));
        Assert.Contains(Run("click drops", "show"), l => l.Contains("dropped items within"));
        Assert.Contains(Run("click Confirm"), l => l.StartsWith("Removed ") && l.EndsWith(" dropped items."));
    }

    [Fact]
    public void RegenerationPageListsKindsAndRequestsAReset()
    {
        Open();
        Run("click Regeneration");
        Assert.Contains(Run("show"), l => l.Contains("Select: Chests | "));
        // The short wait before show lets the answer to the reset request arrive.
        Assert.Contains("Reset requested now for: Chests", Run("click Chests", "click delve_request", "click Confirm", "wait 0.3", "show").Select(l => l.Trim()));
    }

    [Fact]
    public void ConfigPageEditsACfgValueAndSavesAYamlFile()
    {
        // The file text and the old value are kept so the finally block can put both back.
        string yaml = Path.Combine(Paths.ConfigPath, "Cyribex", "thing", "Thing.Announcements.yml");
        string before = File.ReadAllText(yaml);
        ConfigEntryBase days = Config["General", "Audit Log Days"];
        object? old = days.BoxedValue;
        Open();
        try
        {
            // config_open is clicked twice: once to open the cfg file and once to open the chosen
            // entry.
            Run("click Server config", "click tab_server_config", "click com.cyribex.thing.cfg", "click config_open", "click Audit Log Days", "click config_open");
            // The cfg editor's field is named Value, not Value0.
            Run("type Value 45", "click Apply", "click Confirm");
            // Checks the file on disk, so the edit was written and not only held in memory.
            Assert.Contains("Audit Log Days = 45", File.ReadAllLines(Config.ConfigFilePath));
            // The waits cover loading the yml file and saving it; the typed text replaces the
            // whole file, so the equality check below is exact.
            Run("click config_back", "click Announcements.yml", "click config_open", "wait 1", "type Text - 20|Pan yaml", "click Apply", "click Confirm", "wait 1");
            Assert.Equal("- 20|Pan yaml", File.ReadAllText(yaml));
        }
        finally
        {
            // Restores the entry and the file even when an assertion failed.
            days.BoxedValue = old;
            File.WriteAllText(yaml, before);
        }
    }
}
