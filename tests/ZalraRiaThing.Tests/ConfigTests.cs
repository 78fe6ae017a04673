/*
 * Tests that drive the host through text commands sent with World.Host.Run and read its reply
 * lines, which are split on tabs to pick out ids, tokens and versions. They check several things:
 * a remote config write, with its backup and its refusal of a stale version; a YAML file's chunked
 * read and write; locked values reaching a client; and admin delegation toggled from the admin
 * window. All of these share one running host and its config folder, so each test puts back what
 * it changed in a finally block, using a freshly read entry version. The last two tests instead
 * start the example host as a separate process in a temp folder of their own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Xunit;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.RemoteConfig;

namespace ZalraRia.Thing.Tests;

public class ConfigTests
{
    /// <summary>
    /// The host's bound config file, read straight from disk to confirm that remote writes reached
    /// it.
    /// </summary>
    internal static string ThingCfg => Path.Combine(Paths.ConfigPath, "com.cyribex.thing.cfg");

    /// <summary>
    /// Each line of "thing config list" is kind, id and name separated by tabs, so a line
    /// "bound&lt;TAB&gt;id&lt;TAB&gt;com.cyribex.thing.cfg" gives its id; Single fails the test if
    /// no line or more than one line matches.
    /// </summary>
    static string FileId(string kind, string name) =>
        World.Host.Run("thing config list").Select(l => l.Split('\t')).Single(p => p[0] == kind && p[2] == name)[1];

    /// <summary>entries, then get: the entry's document with its version and value.</summary>
    static ConfigEntryDocument Entry(string file, string name)
    {
        // Same column layout as FileId, with "entry" as the kind; the Assert fails the test at
        // once if the get reply does not decode.
        string entry = World.Host.Run("thing config entries " + file).Select(l => l.Split('\t')).Single(p => p[0] == "entry" && p[2] == name)[1];
        Assert.True(ConfigEntryDocument.TryDecode(World.Host.Run("thing config get " + file + " " + entry), out ConfigEntryDocument document));
        return document;
    }

    /// <summary>
    /// The version is the one last read for the entry, and the host compares it before writing; the
    /// value travels as Base64 of its UTF-8 bytes.
    /// </summary>
    static IReadOnlyList<string> Set(ConfigEntryDocument entry, string version, string value) =>
        World.Host.Run("thing set " + entry.File + " " + entry.Entry + " " + version + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));

    [Fact]
    public void RemoteSetWritesWithBackupRefusesStaleVersionAndGovernsTheJob()
    {
        // A joined player gives the kick at the end of the try block a target.
        World.Host.Run("join CfgKick 76561190000006001");
        string file = FileId("bound", "com.cyribex.thing.cfg");
        ConfigEntryDocument entry = Entry(file, "Moderation.Kick Reason Required");
        try
        {
            // The write succeeds because the version matches the current one; the reply's first
            // line carries the write tag.
            Assert.StartsWith("THING_CONFIG_WRITE\t", Set(entry, entry.Version, "true")[0]);
            Assert.Contains("Kick Reason Required = true", File.ReadAllLines(ThingCfg));
            // A description line from another setting must survive the rewrite, so the file is
            // updated in place rather than regenerated bare.
            Assert.Contains("## Days the audit log keeps its daily files.", File.ReadAllLines(ThingCfg));
            Assert.NotEmpty(Directory.GetFiles(Paths.ConfigPath, "com.cyribex.thing.cfg.*.bak"));
            // The same version is now stale because the write above changed it, so this second
            // write is refused.
            Assert.Contains("The setting changed meanwhile. Refresh and try again.", Set(entry, entry.Version, "false"));
            // The new value applies at once: a kick without a reason is now rejected.
            Assert.Contains("A reason is required.", World.Host.Run("thing kick CfgKick"));
        }
        finally
        {
            // The captured version is stale after the write, so the entry is read again before
            // "false" is restored.
            Set(entry, Entry(file, "Moderation.Kick Reason Required").Version, "false");
            World.Host.Run("leave CfgKick");
        }
    }

    [Fact]
    public void YamlFileIsReadAndWrittenBackThroughTheTransferVerbs()
    {
        string file = FileId("yaml", "Cyribex/thing/Thing.Announcements.yml");
        // The open reply is a single line whose second tab column is the transfer token.
        string token = World.Host.Run("thing config yaml-open " + file).Single().Split('\t')[1];
        // Reading from offset 0 returns a header line and then Base64 chunks, which are joined
        // after the header is skipped.
        string text = Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(World.Host.Run("thing config yaml-read " + token + " 0").Skip(1))));
        // The read session is cancelled, and a new token is opened for the write.
        World.Host.Run("thing config yaml-cancel " + token);
        byte[] edited = Encoding.UTF8.GetBytes(text + "- 1440|Cfg round trip\n");
        token = World.Host.Run("thing config yaml-open " + file).Single().Split('\t')[1];
        // The declared length and lowercase hex SHA-256 cover the whole edited content, which the
        // single put at offset 0 then sends in one piece.
        World.Host.Run("thing config yaml-begin " + token + " " + edited.Length + " " + Convert.ToHexString(SHA256.HashData(edited)).ToLowerInvariant());
        World.Host.Run("thing config yaml-put " + token + " 0 " + Convert.ToBase64String(edited));
        Assert.Contains("YAML file saved.", World.Host.Run("thing config yaml-commit " + token));
        Assert.Contains("- 1440|Cfg round trip", File.ReadAllText(Path.Combine(Paths.ConfigPath, "Cyribex", "thing", "Thing.Announcements.yml")));
    }

    [Fact]
    public void LockedValuesPublishedByTheHostBindOnAClient()
    {
        string file = FileId("bound", "com.cyribex.thing.cfg");
        ConfigEntryDocument locks = Entry(file, "General.Locked Player Settings");
        try
        {
            // Locks General.Confirm Destructive Actions; the lock list value is that setting's
            // full name.
            Set(locks, locks.Version, "General.Confirm Destructive Actions");
            // After a one-second wait, the file is expected to show the locked value together with
            // the host's current value, true.
            World.Host.Run("wait 1");
            Assert.Contains("Locked Player Values = General.Confirm Destructive Actions=true", File.ReadAllLines(ThingCfg));
            World.Host.Run("join CfgLock 76561190000006002");
            ZNetPeer peer = ZNet.instance.GetPeers().Single(p => p.m_playerName == "CfgLock");
            // StandIn.As evaluates the check as the client peer, so this proves the client sees
            // the setting as locked.
            Assert.True(StandIn.As(peer, () => Runtime.Plugin.Settings!.IsLocked(ThingSettings.General.ConfirmDestructive)));
        }
        finally
        {
            // The lock list is emptied again, using a freshly read version.
            Set(locks, Entry(file, "General.Locked Player Settings").Version, "");
            World.Host.Run("leave CfgLock");
        }
    }

    [Fact]
    public void DelegationTogglesWhetherAListedAdminMayReadServerSettings()
    {
        var config = BepInEx.Bootstrap.Chainloader.PluginInfos["com.cyribex.thing"].Instance!.Config;
        // F7 is bound so that "key F7" can toggle the admin window below.
        config["General", "Admin Window Key"].SetSerializedValue("F7");
        World.Host.Run("join CfgDel 76561190000006003");
        ZNet.instance.m_adminList.Add("76561190000006003");
        // The window counts as open when the "show" output has its heading line.
        bool Open() => World.Host.Run("show").Any(l => l.StartsWith("== Thing_Admin"));
        try
        {
            Assert.Contains("The config files are not available.", World.Host.Run("as CfgDel thing config list"));
            if (!Open()) World.Host.Run("key F7");
            World.Host.Run("click Tab_server_config");
            // The first click turns delegation on, so the admin's list returns a config_files
            // page; the second click at 676 turns it off again.
            World.Host.Run("click SettingsDelegation");
            Assert.Contains(World.Host.Run("as CfgDel thing config list"), l => l.StartsWith("THING_UI_PAGE\tconfig_files"));
            World.Host.Run("click SettingsDelegation");
            Assert.Contains("The config files are not available.", World.Host.Run("as CfgDel thing config list"));
        }
        finally
        {
            // Switches back to the people tab and then closes the window, each step only while it
            // is still open.
            if (Open()) World.Host.Run("click Tab_people");
            if (Open()) World.Host.Run("key F7");
            ZNet.instance.m_adminList.Remove("76561190000006003");
            World.Host.Run("leave CfgDel");
        }
    }

    /// <summary>
    /// Thing reads the plug-in list only at its start, so these run the example as the README starts
    /// it, with the admin tool's GUID, in a folder of their own, and read its output.
    /// </summary>
    static string[] ExampleWithAdminTool(string folder, params string[] lines)
    {
        // Starts dotnet with the example assembly, the folder and the admin tool's GUID as its
        // arguments, so the host starts with that plug-in present.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { typeof(Example.ThingHost).Assembly.Location, folder, "com.icecub.valheimadmintool" }) start.ArgumentList.Add(arg);
        using Process example = Process.Start(start)!;
        // The final "quit" makes the example exit, which ends ReadToEnd; reading all output before
        // WaitForExit keeps a full pipe from stalling the child.
        example.StandardInput.Write(string.Join("\n", lines.Append("quit")) + "\n");
        string output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        return output.Split('\n');
    }

    [Fact]
    public void ImportWritesTheAdminToolsHotkeysWithABackup()
    {
        // A fresh temp folder means any backup found there comes from this run, which
        // Assert.Single depends on.
        string folder = Directory.CreateTempSubdirectory("thing-import-").FullName;
        // Two hotkeys in the admin tool's [Hotkeys] section; they should come back under Thing's
        // names, as "Ward Override Key" and "Remove Drops Key".
        File.WriteAllText(Path.Combine(folder, "com.icecub.valheimadmintool.cfg"), "[Hotkeys]\nWardOverride = LeftControl + W\nRemoveDrops = LeftAlt + Delete\n");
        // The import prompt is read from the "show" output, and clicking Import accepts it.
        string[] output = ExampleWithAdminTool(folder, "wait 0.1", "show", "click Import");
        Assert.Contains(output, l => l.Contains("Valheim_Admin_Tool is installed: import its settings into Thing?"));
        Assert.Contains(output, l => l.Contains("Imported 2 hotkeys from Valheim_Admin_Tool."));
        string[] cfg = File.ReadAllLines(Path.Combine(folder, "com.cyribex.thing.cfg"));
        Assert.Contains("Ward Override Key = LeftControl + W", cfg);
        Assert.Contains("Remove Drops Key = LeftAlt + Delete", cfg);
        // The import leaves exactly one backup of Thing's config.
        Assert.Single(Directory.GetFiles(folder, "com.cyribex.thing.cfg.*.bak"));
    }

    [Fact]
    public void WorldToolsStepAsideForTheAdminToolWhileModerationStays()
    {
        // With the admin tool present, the terrain command is refused as inactive while the kick
        // still runs.
        string[] output = ExampleWithAdminTool(Directory.CreateTempSubdirectory("thing-aside-").FullName,
            "join Aside 76561190000006004", "thing terrain 5", "thing kick Aside bye");
        Assert.Contains("Thing is not active right now.", output);
        Assert.Contains("Done: kick Aside (76561190000006004)", output);
    }
}
