/*
 * Covers the permitted list, the admin list and per-world grants through console commands,
 * checking both the replies and the files written. It then resolves the capabilities that other
 * plug-ins look up from the shared CapabilityRegistry. Settings changed through the plug-in's
 * config are turned back off in finally blocks, so later tests start from off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Thing.Tests;

public class ListsTests
{
    /// <summary>Turns "Admin List Editable In Game" on or off, as the host's config manager would.</summary>
    private static void AdminListEditable(bool on) =>
        ((ConfigEntry<bool>)Chainloader.PluginInfos["com.cyribex.thing"].Instance!.Config["General", "Admin List Editable In Game"]).Value = on;

    [Fact]
    public void PermitListsAndUnpermitRemovesFromTheGamesFile()
    {
        const string id = "76561190000002001";
        Assert.Contains($"Done: permit {id}", World.Host.Run($"thing permit {id}"));
        // Unpermit runs in finally, so a failed assertion still takes the id out of the list and
        // the game's file.
        try
        {
            Assert.Contains(id, World.Host.Run("thing permitted"));
            // The permit also lands in permittedlist.txt under the config path's world folder.
            Assert.Contains(id, File.ReadAllLines(Path.Combine(Paths.ConfigPath, "world", "permittedlist.txt")));
        }
        finally
        {
            Assert.Contains($"Done: unpermit {id}", World.Host.Run($"thing unpermit {id}"));
        }
        Assert.DoesNotContain(id, World.Host.Run("thing permitted"));
    }

    [Fact]
    public void AdminAddNeedsTheSettingAndThenListsTheAdmin()
    {
        const string id = "76561190000002003";
        // With the setting off, admin add is refused and the admin list stays unchanged.
        AdminListEditable(false);
        Assert.Contains("The server has turned this off.", World.Host.Run($"thing admin add {id}"));
        Assert.DoesNotContain(id, World.Host.Run("thing admins"));
        AdminListEditable(true);
        try
        {
            Assert.Contains($"Done: admin {id}", World.Host.Run($"thing admin add {id}"));
            Assert.Contains(id, World.Host.Run("thing admins"));
            World.Host.Run($"thing admin remove {id}");
            Assert.DoesNotContain(id, World.Host.Run("thing admins"));
        }
        finally { AdminListEditable(false); }
    }

    [Fact]
    public void GrantIsSavedForThisWorld()
    {
        const string id = "76561190000002004";
        // The id is added before a right is set. permissions.txt then holds a tab-separated line
        // ending in the id and its rights, and remove drops every line that mentions the id.
        World.Host.Run($"thing grant {id} add");
        Assert.Contains("Rights saved.", World.Host.Run($"thing grant {id} freeze on"));
        Assert.Contains("GRANTS\tfreeze", World.Host.Run($"thing grant get {id}"));
        string file = Path.Combine(Paths.ConfigPath, "Cyribex", "thing", "permissions.txt");
        Assert.Contains(File.ReadAllLines(file), line => line.EndsWith("\t" + id + "\tfreeze", StringComparison.Ordinal));
        World.Host.Run($"thing grant {id} remove");
        Assert.DoesNotContain(File.ReadAllLines(file), line => line.Contains(id, StringComparison.Ordinal));
    }

    [Fact]
    public void PlayersConsoleIsForwardedAndGatedByGrantsAndTheAdminList()
    {
        const string bob = "76561190000002005", kick = "as ListBob thing kick ListEve x";
        World.Host.Run($"join ListBob {bob}");
        World.Host.Run("join ListEve 76561190000002006");
        AdminListEditable(true);
        try
        {
            // Commands sent as the player are forwarded. A teleport grant allows goto but not
            // kick, and only adding the player to the admin list lets the kick succeed.
            Assert.Contains("Only an admin can do that.", World.Host.Run(kick));
            World.Host.Run($"thing grant {bob} teleport on");
            Assert.Contains("GRANTS\tteleport", World.Host.Run("as ListBob thing grant self"));
            Assert.Contains("Teleport accepted.", World.Host.Run("as ListBob thing goto ListEve"));
            Assert.Contains("Only an admin can do that.", World.Host.Run(kick));
            World.Host.Run($"thing admin add {bob}");
            Assert.Contains("Done: kick ListEve (76561190000002006)", World.Host.Run(kick));
        }
        finally
        {
            World.Host.Run($"thing admin remove {bob}");
            World.Host.Run($"thing grant {bob} remove");
            AdminListEditable(false);
            World.Host.Run("wait 2");
            World.Host.Run("leave ListBob");
            World.Host.Run("leave ListEve");
        }
    }

    [Fact]
    public void OtherPlugInsReachThePermissionAndCommandCapabilities()
    {
        const string id = "76561190000002007";
        CapabilityRegistry capabilities = ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities;
        // Both capabilities are resolved by name and version. The permission check takes an id and
        // a right name. The command takes the same words as the grant console verb and returns
        // whether it succeeded.
        Assert.True(new CapabilityLink<Func<string, string, bool>>("cyribex.thing.admin_permission", new Version(1, 0))
            .TryGet(capabilities, out Func<string, string, bool>? allows));
        Assert.True(new CapabilityLink<Func<string[], bool>>("cyribex.admin.command", AdminCommandContract.ContractVersion)
            .TryGet(capabilities, out Func<string[], bool>? command));

        // Turning ward on grants only that right, and removing the id clears it again.
        Assert.False(allows!(id, "ward"));
        Assert.True(command!(["grant", id, "ward", "on"]));
        Assert.True(allows(id, "ward"));
        Assert.False(allows(id, "teleport"));
        command(["grant", id, "remove"]);
        Assert.False(allows(id, "ward"));
    }
}
