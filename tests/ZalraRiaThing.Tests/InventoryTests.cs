/*
 * Exercises the admin inventory window end to end. A player joins holding items, and the host
 * opens the admin panel with F8, pages to and selects that player, then opens their inventory.
 * Each action is checked against the screen text from show, both players' real inventories, the
 * item drops in the world and the audit log files. Open and Close are paired because Close makes
 * the player leave.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Runtime;
using Plugin = ZalraRia.Thing.Runtime.Plugin;

namespace ZalraRia.Thing.Tests;

/// <summary>The admin's inventory window, opened from the panel's selected player, driven by show/click.</summary>
public class InventoryTests
{
    /// <summary>The ZDO key that seals an escrowed pickup (ThingInventory.Seal).</summary>
    private const string Seal = "miteRen.Thing.Escrow";

    private static IReadOnlyList<string> Run(string line) => World.Host.Run(line);

    /// <summary>
    /// Single throws unless exactly one peer has this name, so each test uses its own player name.
    /// </summary>
    private static ZNetPeer Peer(string name) => ZNet.instance.GetPeers().Single(p => p.m_playerName == name);

    /// <summary>
    /// Links the in-world Player to the peer through the character's ZDO id.
    /// </summary>
    private static Player Character(string name) => Player.s_players.Single(p => p.GetZDO()!.m_uid == Peer(name).m_characterID);

    private static int Count(Player player, string item) =>
        player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab!.name == item).Sum(i => i.m_stack);

    /// <summary>
    /// A drop counts as sealed when its ZDO holds a non-empty value under Seal. The d check skips
    /// instances already destroyed.
    /// </summary>
    private static ItemDrop? Sealed(string item) => ItemDrop.s_instances.FirstOrDefault(d =>
        d && d.m_itemData.m_dropPrefab!.name == item && d.GetComponent<ZNetView>()!.GetZDO()!.GetString(Seal, "").Length > 0);

    /// <summary>
    /// Reads every audit-*.log in the data folder, so an entry is found whichever daily file holds
    /// it.
    /// </summary>
    private static string Audit() =>
        string.Join("\n", Directory.GetFiles(ThingPaths.DataFolder, "audit-*.log").Select(File.ReadAllText));

    /// <summary>A player joins holding the given items; the host opens the panel, selects them and opens their inventory.</summary>
    private static IReadOnlyList<string> Open(string name, string id, params string[] gifts)
    {
        Run("join " + name + " " + id);
        foreach (string gift in gifts) Run("give " + name + " " + gift);
        Plugin.Settings!.Shortcut(ThingSettings.General.AdminWindowKey).Value = KeyboardShortcut.Deserialize("F8");
        // A window left open earlier is closed first. An admin panel that is already showing is
        // refreshed rather than toggled with F8, which would close it.
        if (Run("show").Contains("== Thing_Inventory (host) ==")) Run("click Close");
        Run(Run("show").Contains("== Thing_Admin (host) ==") ? "click refresh" : "key F8");
        Run("wait 0.3");
        // The player list is paged, so up to five next clicks search for the "name | id" row.
        // Clicking the name must then print nothing.
        for (int page = 0; page < 5 && !Run("show").Any(l => l.Contains(name + " | " + id)); page++) { Run("click next"); Run("wait 0.3"); }
        Assert.Empty(Run("click " + name));
        Run("click inventory");
        return Run("wait 0.3").Concat(Run("show")).ToList();
    }

    private static void Close(string name)
    {
        // Closes the inventory window and toggles the admin panel shut before the player leaves.
        Run("click Close");
        Run("key F8");
        Run("leave " + name);
    }

    /// <summary>Take on the selected item, confirmed; returns what the screen shows after.</summary>
    private static IReadOnlyList<string> Take(string label)
    {
        Run("click " + label);
        Run("click Take");
        Run("click Confirm");
        return Run("wait 0.3").Concat(Run("show")).ToList();
    }

    [Fact]
    public void ViewListsThePlayersItems()
    {
        IReadOnlyList<string> shown = Open("InvVera", "76561190000005001", "Wood 20", "Stone 5", "SwordBronze");
        Assert.Contains("== Thing_Inventory (host) ==", shown);
        Assert.Contains(shown, l => l.EndsWith("Item: Wood x20"));
        Assert.Contains(shown, l => l.EndsWith("Item: Stone x5"));
        Assert.Contains(shown, l => l.EndsWith("Item: Bronze sword x1"));
        Assert.Contains("inv-view\t76561190000005001\tInvVera\tdone", Audit());
        Close("InvVera");
    }

    [Fact]
    public void TakeSealsThePickupSoOnlyTheAdminClaimsItOnce()
    {
        Open("InvTom", "76561190000005002", "TrophyDeer 3", "Flint 4");
        // Reads the local player as seen with no peer, which is the host.
        Player host = StandIn.As(null, () => Player.m_localPlayer)!;
        int before = Count(host, "TrophyDeer");
        IReadOnlyList<string> shown = Take("Deer trophy x3");
        Assert.Contains("  The item lies sealed at your feet; pick it up to claim it.", shown);
        Assert.DoesNotContain(shown, l => l.EndsWith("Item: Deer trophy x3"));
        Player tom = Character("InvTom");
        Assert.Equal(0, Count(tom, "TrophyDeer"));
        ItemDrop drop = Sealed("TrophyDeer")!;
        Assert.NotNull(drop);

        // The owner of the item cannot take it back, nor own the pickup.
        ZDO data = drop.GetComponent<ZNetView>()!.GetZDO()!;
        // Even standing on the drop, the former owner can neither pick it up nor own its ZDO. Both
        // the own request and a direct SetOwner leave the host as owner.
        tom.transform.position = drop.transform.position;
        Assert.False(StandIn.As(Peer("InvTom"), () => drop.CanPickup() || tom.Pickup(drop.gameObject)));
        drop.RPC_RequestOwn(Peer("InvTom").m_uid);
        data.SetOwner(Peer("InvTom").m_uid);
        Assert.Equal(ZNet.GetUID(), data.GetOwner());
        Assert.Equal(0, Count(tom, "TrophyDeer"));

        // The admin picks it up (Use key): the item arrives once, as its own stack.
        Run("key E");
        Run("wait 0.3");
        Run("key E");
        Run("wait 0.3");
        Assert.Equal(before + 3, Count(host, "TrophyDeer"));
        Assert.Null(Sealed("TrophyDeer"));
        Assert.Contains("inv-take\t76561190000005002\tInvTom\tdone\tTrophyDeer x3 q1 saved distinct receiver stack", Audit());
        Close("InvTom");
    }

    [Fact]
    public void DeleteIsArmedThenDoneOrReleased()
    {
        Open("InvDora", "76561190000005003", "Raspberry 7", "Honey 2");
        Run("click Raspberries x7");
        // Delete needs two confirmations: the first arms it and shows the warning, and the second
        // deletes.
        Run("click Delete");
        Run("click Confirm");
        Assert.Contains("  Really delete Raspberries x7? This cannot be undone.", Run("wait 0.3").Concat(Run("show")));
        Run("click Confirm");
        IReadOnlyList<string> shown = Run("wait 0.3").Concat(Run("show")).ToList();
        Assert.Contains("  The item was deleted.", shown);
        Assert.Equal(0, Count(Character("InvDora"), "Raspberry"));

        // This time the armed delete is cancelled, so both honey stay, and the audit lists only
        // the raspberry deletion.
        Run("wait 2.5");
        Run("click Honey x2");
        Run("click Delete");
        Run("click Confirm");
        Run("wait 0.3");
        Run("click Cancel");
        Run("wait 0.3");
        Assert.Equal(2, Count(Character("InvDora"), "Honey"));
        Assert.Contains("inv-delete\t76561190000005003\tInvDora\tdone\tRaspberry x7 q1 deleted", Audit());
        Close("InvDora");
    }

    [Fact]
    public void RecoveryRestagesALostPickupThatIsStillOwed()
    {
        Open("InvRuth", "76561190000005004", "CopperOre 6");
        Take("Copper ore x6");
        ItemDrop lost = Sealed("CopperOre")!;
        string seal = lost.GetComponent<ZNetView>()!.GetZDO()!.GetString(Seal, "");
        // Destroying the sealed drop makes it lost. After the wait a new drop appears carrying the
        // same seal value, and picking it up still delivers all six ore.
        ZNetScene.instance!.Destroy(lost.gameObject);
        Assert.Null(Sealed("CopperOre"));
        Run("wait 2.5");
        Assert.Equal(seal, Sealed("CopperOre")!.GetComponent<ZNetView>()!.GetZDO()!.GetString(Seal, ""));
        Player host = StandIn.As(null, () => Player.m_localPlayer)!;
        int before = Count(host, "CopperOre");
        Run("key E");
        Run("wait 0.3");
        Assert.Equal(before + 6, Count(host, "CopperOre"));
        Close("InvRuth");
    }
}
