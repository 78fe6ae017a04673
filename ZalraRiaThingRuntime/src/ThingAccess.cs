/*
 * Keeps one in-memory table of admin permission bits per world, loads it from a single permissions
 * file when a world is bound, and writes it back after each edit that changes it. Bind must run
 * before any query. With world 0 or a file that failed to load, the table stays empty and Edit
 * refuses every command except a read. Of, Has and Allows answer rights checks from the table, and
 * Rows lists the current grants for the UI. Edit applies one grant command, then saves, audits and
 * yields the reply lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Commands;
using ZalraRia.Thing.Moderation;
using ZalraRia.Thing.UI;

namespace ZalraRia.Thing.Runtime;

internal static class ThingAccess
{
    /// <summary>
    /// Replaced with a new table on every Bind, Clear and failed load, never emptied in place.
    /// </summary>
    private static PermissionTable table = new PermissionTable();
    private static CyribexLog log;
    private static long world;
    /// <summary>
    /// Set to false only when loading throws, so Edit refuses and Save cannot overwrite the file
    /// with the empty fallback table.
    /// </summary>
    private static bool readable = true;
    internal static void Initialize(CyribexLog logger) =>
        log = logger;

    internal static void Bind(long worldId)
    {
        world = worldId;
        table = new PermissionTable();
        readable = true;
        // World 0 means no world is bound: the table stays empty and Edit answers grant_unsaved.
        if (worldId == 0) return;
        try
        {
            // A missing file is not an error; readable stays true, so the first successful edit
            // creates the file.
            if (!File.Exists(ThingPaths.PermissionsFile)) return;
            table = PermissionTable.Load(File.ReadAllText(ThingPaths.PermissionsFile), out int skipped);
            if (skipped > 0) log?.Warning("Thing permissions: " + skipped + " unreadable lines skipped.");
        }
        catch (Exception e)
        {
            // The empty table lets lookups keep working with no rights, while readable = false
            // blocks edits until the next successful Bind.
            table = new PermissionTable(); readable = false;
            log?.Warning("Thing permissions could not be read: " +
                e.GetType().Name + ": " + e.Message);
        }
    }

    internal static void Clear()
    {
        world = 0;
        table = new PermissionTable();
        readable = true;
    }
    /// <summary>
    /// A null platform id is looked up as the empty string rather than throwing.
    /// </summary>
    internal static AdminRight Of(string platform) => table.Get(world, platform ?? "");
    internal static bool Has(string platform, AdminRight bit) =>
        bit != AdminRight.None && (Of(platform) & bit) == bit;
    internal static bool Allows(string platform, string name) =>
        ThingServer.CurrentAuthority && AdminPermissions.TryBit(name, out AdminRight bit) && Has(platform, bit);
    internal static IEnumerable<ThingUiRow> Rows()
    {
        foreach (string id in table.Ids(world))
            yield return new ThingUiRow("grant", id, id, AdminPermissions.Format(table.Get(world, id)));
    }
    /// <summary>
    /// Iterator method: nothing runs, not even the world check, until the caller starts enumerating
    /// the result.
    /// </summary>
    internal static IEnumerable<string> Edit(ParsedCommand command, Actor admin,
        bool isFullAdmin = true)
    {
        if (world == 0 || !readable)
        { yield return ThingText.Text("grant_unsaved"); yield break; }
        string target = command.Target ?? "";
        // "get" is read-only and comes before the full-admin check, so any caller may read a
        // target's bits.
        if (command.Text == "get")
        { yield return AdminPermissions.Wire(false, Of(target)); yield break; }
        // A non-full admin may still use "subadmin off" or "remove" on their own id, but nothing
        // else.
        bool selfRemoval = !string.IsNullOrEmpty(admin.Id) && admin.Id == target &&
                           (command.Text == "subadmin off" || command.Text == "remove");
        if (!isFullAdmin && !selfRemoval)
        {
            yield return ThingText.Text("grant_unsaved");
            yield break;
        }
        // Delegation must be explicitly true; missing settings (null) refuse as well.
        if (command.Text == "subadmin on" &&
            Plugin.Settings?.Get<bool>(ThingSettings.General.AllowSubAdminDelegation) != true)
        {
            yield return ThingText.Text("refused_disabled_by_server");
            yield break;
        }
        bool changed;
        if (command.Text == "add") changed = table.Remember(world, target);
        else if (command.Text == "remove") changed = table.Forget(world, target);
        else
        {
            // Any other command is "<right> <state>": "<right> on" sets the bit, and any other
            // second word clears it; a name with extra words fails the length check.
            string[] parts = (command.Text ?? "").Split(' ');
            if (parts.Length != 2 ||
                !AdminPermissions.TryBit(parts[0], out AdminRight bit))
            { yield return ThingText.Text("grant_unsaved"); yield break; }
            changed = table.Change(world, target, bit, parts[1] == "on");
        }
        // With no change there is nothing to save: return the current bits plus grant_unchanged.
        if (!changed){yield return AdminPermissions.Wire(false, Of(target));yield return ThingText.Text("grant_unchanged");yield break;}
        // After a failed save, Bind reloads from disk so memory again matches the file, or turns
        // unreadable if the load throws.
        if (!Save()){Bind(world);yield return ThingText.Text("grant_unsaved");yield break;}
        ThingServer.Audit(admin, ThingAction.GrantEdit, new Actor(target,""), AuditOutcome.Done, command.Text);
        log?.Info("Thing permission " + command.Text + " for " + target + " by " + admin.Id + ".");
        yield return AdminPermissions.Wire(false, Of(target));
        yield return ThingText.Text("grant_saved");
    }
    /// <summary>
    /// Writes a temporary file, swaps it in with Replace (or Move on the first save), then reads
    /// the file back and reports success only when it matches the saved text exactly.
    /// </summary>
    private static bool Save()
    {
        try
        {
            Directory.CreateDirectory(ThingPaths.DataFolder);
            string temporary = ThingPaths.PermissionsFile + ".tmp";
            string text = table.Save();
            File.WriteAllText(temporary, text);
            if (File.Exists(ThingPaths.PermissionsFile)) File.Replace(temporary, ThingPaths.PermissionsFile, null);
            else File.Move(temporary, ThingPaths.PermissionsFile);
            return File.ReadAllText(ThingPaths.PermissionsFile) == text;
        }
        catch (Exception e) { log?.Warning("Thing permissions write failed: " + e.GetType().Name + ": " + e.Message); return false; }
    }
}
