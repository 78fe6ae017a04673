/*
 * Serves the server's native admin and permitted lists. Read checks that the server, module and
 * authority are ready, then returns a sorted, deduplicated snapshot of valid ids. Run is a lazy
 * iterator: nothing is checked or changed until its results are enumerated. It checks the caller's
 * rights, then either pages through Read's snapshot after a header row, or adds or removes one id,
 * rereads the list's saved file to verify the change, audits the outcome and yields one status
 * line.
 */
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Commands;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Moderation;
using ZalraRia.Thing.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Thing.Runtime;
internal static class ThingLists
{
    internal static IReadOnlyList<string> Read(bool admins)
    {
        ZNet server = ZNet.instance;
        if (!Plugin.Ready || server == null || !server.IsServer() || !ThingServer.Active ||
            !Cyribex.Crucible.Plugin.Session.AuthorityReady ||
            !ThingModules.ProductActive(out _))
            throw new InvalidOperationException("ListsUnavailable");
        // Read throws when the chosen list is null, the same way it does when the server is not
        // ready.
        SyncedList list = admins ? server.m_adminList : server.m_permittedList;
        if (list is null) throw new InvalidOperationException("ListsUnavailable");
        // Reads at most 10000 entries, keeps valid ids, removes duplicates and sorts ordinally for
        // stable paging.
        return new ReadOnlyCollection<string>(
            list.GetList().Take(ThingUiPage.MaxTotal).Where(GameListIdentity.Valid).Distinct(StringComparer.Ordinal)
                .OrderBy(static id => id, StringComparer.Ordinal).ToArray());
    }
    /// <summary>
    /// localAuthority skips the IsAdmin check on the caller; any other caller must be a server
    /// admin.
    /// </summary>
    internal static IEnumerable<string> Run(ParsedCommand command, Actor admin, bool localAuthority)
    {
        ZNet server = ZNet.instance;
        bool admins = command.Action is ThingAction.AdminListView or ThingAction.AdminListEdit;
        if (!Plugin.Ready || server == null || !server.IsServer() || !ThingServer.Active ||
            !Cyribex.Crucible.Plugin.Session.AuthorityReady ||
            !ThingModules.ProductActive(out _) ||
            (!localAuthority && !server.IsAdmin(admin.Id)))
        { yield return ThingText.Text(AdminCheck.TextKey(Verdict.NotAdmin)); yield break; }
        if (command.Action is ThingAction.AdminListView or ThingAction.PermitListView)
        {
            // An exception from Read surfaces to whoever enumerates Run, after the access checks
            // have already passed.
            IReadOnlyList<string> rows = Read(admins);
            // Header shows the offset and total, e.g. "admins 12/40"; Minutes holds the paging
            // offset here.
            yield return (admins ? "admins" : "permitted") + " " + command.Minutes.ToString(CultureInfo.InvariantCulture) +
                "/" + rows.Count.ToString(CultureInfo.InvariantCulture);
            // Pages of 12 rows start at that offset.
            foreach (string row in rows.Skip(command.Minutes).Take(ThingUiPage.PageSize)) yield return row;
            ThingServer.Audit(admin, command.Action, default, AuditOutcome.Done, "native list viewed");
            yield break;
        }
        // Only admin list edits depend on the AdminListEditable setting; permitted list edits go
        // ahead without it.
        if (admins)
        {
            if (Plugin.Settings is null || !Plugin.Settings.Get<bool>(ThingSettings.General.AdminListEditable))
            { yield return ThingText.Text(AdminCheck.TextKey(Verdict.DisabledByServer)); yield break; }
        }
        SyncedList target = admins ? server.m_adminList : server.m_permittedList;
        if (target is null || !GameListIdentity.Valid(command.Target)) { yield return ThingText.Format("cmd_failed", "InvalidPlatformId"); yield break; }
        // For the admin list only Text "add" adds, and any other text removes; for the permitted
        // list PermitAdd also adds.
        bool add = command.Action == ThingAction.PermitAdd || command.Text == "add";
        // Matches are found with the same rule used to check the saved file, so every matching
        // form of the id is removed.
        string[] matches = target.GetList().Where(id => GameListFile.Contains(new[] { id }, command.Target)).ToArray();
        bool verified;
        try
        {
            // An add is skipped when any matching form is already present, so no duplicate is
            // written; a remove drops every match.
            if (add) { if (matches.Length == 0) target.Add(command.Target); }
            else foreach (string match in matches) target.Remove(match);
            FileHelpers.FileLocation location = target.m_fileLocation;
            using FileReader reader = new(location.m_path, location.m_fileSource, FileHelpers.FileHelperType.Json);
            System.Text.StringBuilder text = new();
            char[] buffer = new char[4096];
            int read;
            while ((read = reader.m_stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Reading stops with an error past 1 MiB, which counts as unverified.
                if (text.Length + read > 1048576) throw new InvalidOperationException("NativeListTooLarge");
                text.Append(buffer, 0, read);
            }
            // Verified means the saved file now agrees with the request: after a remove, the
            // target being absent gives false == false, so true.
            verified = GameListFile.Contains(GameListFile.Parse(text.ToString()), command.Target) == add;
            // The admin list is sent only when the file was read without error; an exception
            // before this skips the send.
            if (admins) server.SendAdminList();
        }
        catch { verified = false; }
        // An unverified outcome is audited as failed and marked not to retry automatically, since
        // the change may have applied.
        ThingServer.Audit(admin, command.Action, new Actor(command.Target, ""), verified ? AuditOutcome.Done : AuditOutcome.Failed, (add ? "add" : "remove") + (verified ? " native list verified" : " native list outcome unverified; do not automatically retry"));
        yield return verified ? ThingText.Format("cmd_done", ActionCatalog.Info(command.Action).Verb + " " + command.Target) :
            ThingText.Format("cmd_failed", "NativeListOutcomeUnverified");
    }
}
