/*
 * Checks the message of the day, timed announcements and the shutdown countdown, reading what
 * players were shown from KitNotices.Shown. Every edit must quote the source hash currently
 * reported by a get or list command, so the helpers read it fresh before each change. A hash read
 * before a save is refused after it.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Thing.Tests;

public class MessagesTests
{
    private const string Saved = "Message saved.";
    private const string Stale = "The message changed meanwhile. Refresh and try again.";
    private static string AnnouncementsFile => Path.Combine(Paths.ConfigPath, "Cyribex", "thing", "Thing.Announcements.yml");

    /// <summary>The source hash of the message of the day, from "thing motd get".</summary>
    private static string MotdHash() => World.Host.Run("thing motd get").First(l => l.StartsWith("THING_MESSAGE\tmotd\t")).Split('\t')[2];

    /// <summary>The source hash of the announcement file, from "thing announce list".</summary>
    private static string AnnounceHash() => World.Host.Run("thing announce list").First(l => l.StartsWith("THING_UI_PAGE\tannouncements\t")).Split('\t')[4];

    /// <summary>
    /// Counts notices shown to the named side with exactly this text, so a repeated greeting would
    /// count twice.
    /// </summary>
    private static int Notices(string side, string text) => KitNotices.Shown.Count(n => n.Side == side && n.Notice.Text == text);

    [Fact]
    public void MotdSetGreetsAJoiningPlayerOnceAndRefusesAStaleHash()
    {
        string hash = MotdHash();
        Assert.Contains(Saved, World.Host.Run($"thing motd set {hash} Welcome Msg world"));
        Assert.Contains("## Days the audit log keeps its daily files.", File.ReadAllLines(ConfigTests.ThingCfg));
        // Reusing the first hash makes this save stale.
        Assert.Contains(Stale, World.Host.Run($"thing motd set {hash} Other"));
        try
        {
            World.Host.Run("join MsgCara 76561190000007001");
            // Two waits give a repeat greeting time to appear, yet the player must have exactly
            // one.
            World.Host.Run("wait 3");
            World.Host.Run("wait 3");
            Assert.Equal(1, Notices("MsgCara", "Welcome Msg world"));
        }
        finally
        {
            World.Host.Run("leave MsgCara");
            Assert.Contains(Saved, World.Host.Run($"thing motd clear {MotdHash()}"));
        }
    }

    [Fact]
    public void AnnouncementAddedIsListedAndBroadcastWhenDue()
    {
        // add takes the hash, a number and the text, and the file stores the entry as "-
        // number|text". The 61-second wait must bring exactly one broadcast to the joined player.
        Assert.Contains(Saved, World.Host.Run($"thing announce add {AnnounceHash()} 1 Msg hello all"));
        try
        {
            Assert.Contains(World.Host.Run("thing announce list"), l => l.StartsWith("announce\t") && l.EndsWith("\t1\tMsg hello all"));
            Assert.Contains("- 1|Msg hello all", CyribexDataFiles.Registered.Single(f => f.Name == "Thing.Announcements.yml").Read());
            World.Host.Run("join MsgDora 76561190000007002");
            World.Host.Run("wait 61");
            Assert.Equal(1, Notices("MsgDora", "Msg hello all"));
        }
        finally
        {
            World.Host.Run("leave MsgDora");
            Assert.Contains(Saved, World.Host.Run($"thing announce clear {AnnounceHash()}"));
        }
    }

    [Fact]
    public void AnnouncementSetRemoveAndClearChangeTheFileAndRefuseAnIndexOutOfRange()
    {
        // Each edit reads a fresh hash. set and remove address entries from zero: with two
        // entries, index 2 is refused and index 1 removes the second.
        World.Host.Run($"thing announce clear {AnnounceHash()}");
        World.Host.Run($"thing announce add {AnnounceHash()} 5 Msg first");
        World.Host.Run($"thing announce add {AnnounceHash()} 7 Msg second");
        Assert.Contains(Saved, World.Host.Run($"thing announce set {AnnounceHash()} 0 9 Msg changed"));
        Assert.Contains("- 9|Msg changed", File.ReadAllLines(AnnouncementsFile));
        Assert.Contains("That message is not valid.", World.Host.Run($"thing announce remove {AnnounceHash()} 2"));
        Assert.Contains(Saved, World.Host.Run($"thing announce remove {AnnounceHash()} 1"));
        Assert.DoesNotContain("- 7|Msg second", File.ReadAllLines(AnnouncementsFile));
        Assert.Contains(Saved, World.Host.Run($"thing announce clear {AnnounceHash()}"));
        Assert.DoesNotContain(File.ReadAllLines(AnnouncementsFile), l => l.StartsWith("- "));
    }

    [Fact]
    public void ShutdownCountdownWarnsThenSaves()
    {
        World.Host.Run("join MsgEdda 76561190000007003");
        try
        {
            // A one-minute countdown warns once at the start and, after 61 seconds, sends the
            // saving notice.
            World.Host.Run("thing shutdown 1");
            Assert.Equal(1, Notices("MsgEdda", "The server shuts down in 1 minutes."));
            World.Host.Run("wait 61");
            Assert.Equal(1, Notices("MsgEdda", "The server is saving and shutting down."));
        }
        finally { World.Host.Run("leave MsgEdda"); }
    }
}
