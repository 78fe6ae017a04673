/*
 * A static in-game admin window. Tick runs every frame: it opens or closes the window on the
 * configured shortcut, closes it when rights are lost or the session generation changes, refreshes
 * a non-authority user's own rights every ten seconds, and redraws when the language changes. Draw
 * throws away the whole content tree and rebuilds it for the current tab. Row views ask the server
 * for one page at a time through ThingPanelJobs and render the decoded ThingUiPage into a virtual
 * list. The selected row is kept as a string key, and the rights of the selected identity are
 * cached in shown, shownFor and shownReady. ResetWindow tears all of this down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Integration;
using ZalraRia.Thing.Moderation;
using ZalraRia.Thing.UI;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Thing.Runtime;

public static class ThingPanel
{
    /// <summary>
    /// Null whenever the panel is closed; every drawing method returns early on null, and
    /// ResetWindow clears it before closing the old window.
    /// </summary>
    static KitWindow window;
    internal static KitWindow Window { get => window; }
    static RectTransform content;
    static KitVirtualList list;
    /// <summary>
    /// The order of these names is load-bearing. Draw, SelectTab and Refresh work with the index (0
    /// people, 1 moderation, 2 messages, 3 world, 4 regeneration, 5 server_config), not with the
    /// name.
    /// </summary>
    static readonly string[] tabs = ["people", "moderation", "messages", "world", "regeneration", "server_config"];
    /// <summary>
    /// The page name sent with every read. On tab 0 it cycles players, permitted, admins, grants;
    /// on tab 1 audit and moderation; on tab 4 the delve views.
    /// </summary>
    static string query = "players";
    /// <summary>
    /// A RowKey string for the chosen row, or empty for no selection.
    /// </summary>
    static string selected = "";
    static ThingUiPage page;
    static TMP_Text status;
    static TMP_Text title;
    /// <summary>
    /// Every control registered for focus, kept so ClearContent can unregister them. The actions
    /// list below holds the subset that Tick disables while a job is busy.
    /// </summary>
    static readonly List<Selectable> controls = [];
    static readonly List<Button> actions = [];
    /// <summary>
    /// The language the content was last drawn in; Tick compares it with the current language to
    /// trigger a redraw.
    /// </summary>
    static string language = "";
    static int tab;
    /// <summary>
    /// Index of the first row on the current page. Paging moves it in steps of ThingUiPage.PageSize
    /// and never below zero.
    /// </summary>
    static int offset;
    /// <summary>
    /// The session generation captured in Show; once the live generation differs, Tick closes the
    /// window.
    /// </summary>
    static long generation;
    /// <summary>
    /// Increased on every RenderRows and handed to the list with the new rows.
    /// </summary>
    static long revision;
    /// <summary>
    /// The rights last read for the identity in shownFor. They are valid only while shownReady is
    /// true.
    /// </summary>
    static AdminRight shown;
    static bool shownReady;
    static string shownFor = "";
    /// <summary>
    /// The id whose grant read is in flight, or empty when none is pending; it keeps EnsureGrant
    /// from sending the same request twice.
    /// </summary>
    static string grantAsk = "";
    /// <summary>
    /// Unscaled time at which the next self-rights query may start.
    /// </summary>
    static float nextSelf;

    /// <summary>An empty row under a list's content, for the list to fill.</summary>
    internal static RectTransform Row(Transform parent) { var go = new GameObject("Row", typeof(RectTransform)); go.transform.SetParent(parent, false); return (RectTransform)go.transform; }

    /// <summary>
    /// Every caption key gets the "ui_" prefix, so Ui("close") looks up "ui_close".
    /// </summary>
    internal static string Ui(string key) => ThingText.Text("ui_" + key);
    /// <summary>
    /// Full admin means the plugin is ready and allows UI, Crucible is ready, a local player
    /// exists, the product is active, and the session's authority is known and held by this client.
    /// </summary>
    internal static bool CanAdmin
    {
        get
        {
            if (!Plugin.Ready || !Plugin.AllowsUi || !CruciblePlugin.IsReady || Player.m_localPlayer == null || !ThingModules.ProductActive(out _)) return false;
            var role = CruciblePlugin.Session;
            return role.AuthorityReady && role.IsAuthority;
        }
    }
    /// <summary>
    /// Uses the same base checks as CanAdmin and also needs settings. The decision is then left to
    /// SettingsAccess.CanConfigure, given authority, whether the session is an admin role with
    /// admin status, the delegation flag, and the remote editing setting.
    /// </summary>
    internal static bool CanConfigure
    {
        get
        {
            if (!Plugin.Ready || !Plugin.AllowsUi || !CruciblePlugin.IsReady || Player.m_localPlayer == null || Plugin.Settings == null || !ThingModules.ProductActive(out _)) return false;
            var role = CruciblePlugin.Session;
            return role.AuthorityReady && SettingsAccess.CanConfigure(role.IsAuthority, role.Role == SessionRole.Admin && role.IsAdmin, Plugin.Settings.AllowAdminSettingsEditing, Plugin.Settings.Get(ThingSettings.Remote.Editing));
        }
    }
    internal static bool CanOpen => CanAdmin || CanConfigure;
    /// <summary>
    /// True while the panel may open, the people view is allowed, or a self-rights query is still
    /// pending.
    /// </summary>
    internal static bool KeepsJob => CanOpen || CanPeople || AskingSelf;
    internal static bool AskingSelf { get; private set; }
    /// <summary>
    /// Self rights count only when they were learned in the current session generation, so rights
    /// from an earlier session are ignored.
    /// </summary>
    static bool SelfKnown => ThingSelf.Known && CruciblePlugin.IsReady && ThingSelf.Generation == CruciblePlugin.Session.Generation;
    internal static bool CanEditGrants => CanAdmin || SelfKnown && ThingSelf.FullAdmin;
    /// <summary>
    /// A non-authority user holding any right at all, or full sub-admin status, gets the people
    /// view.
    /// </summary>
    internal static bool CanPeople => CanAdmin || SelfKnown && (ThingSelf.FullAdmin || ThingSelf.Held != 0);
    internal static bool CanViewInventory => CanAdmin || SelfKnown && (ThingSelf.FullAdmin || AdminPermissions.Covers(ThingSelf.Held, ThingAction.InventoryView));
    internal static bool CanMutateInventory => Holds(AdminRight.Inventory);

    /// <summary>
    /// Needs every bit of the requested right. Teleport is also granted by holding the Bring
    /// action, and Freeze by holding the FreezePlayer action.
    /// </summary>
    static bool Holds(AdminRight bit)
        => CanAdmin || SelfKnown && (ThingSelf.FullAdmin
            || (ThingSelf.Held & bit) == bit
            || bit == AdminRight.Teleport && AdminPermissions.Covers(ThingSelf.Held, ThingAction.Bring)
            || bit == AdminRight.Freeze && AdminPermissions.Covers(ThingSelf.Held, ThingAction.FreezePlayer));

    /// <summary>
    /// The key includes the row's absolute position. A player row with id abc at index 3 and offset
    /// 20 gives "player:abc:23", so equal ids on different pages or duplicated rows get different
    /// keys.
    /// </summary>
    static string RowKey(ThingUiRow row, int at) => row.Kind + ":" + row.Id + ":" + (offset + at).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Resolved again on every access against the current page. It is null when no page is loaded
    /// or after paging moves the selected position away.
    /// </summary>
    static ThingUiRow Selected => page?.Rows.Where((row, at) => RowKey(row, at) == selected).FirstOrDefault();

    /// <summary>
    /// Called once per frame. The order matters: shortcut first, then jobs, then the rights and
    /// generation checks, then per-frame work that needs an open window.
    /// </summary>
    public static void Tick()
    {
        // The menu and inventory window tick before the settings check, so they keep updating
        // while the panel is unavailable.
        ThingPanelMenu.Tick();
        ThingInventoryWindow.Tick();
        if (Plugin.Settings == null || !Plugin.Ready || !Plugin.AllowsUi) { ResetWindow(); return; }
        // The shortcut is read in Platform context while the window is open and in World context
        // otherwise, so the same key both opens and closes it.
        var input = window?.IsOpen == true ? InputContext.Platform : InputContext.World;
        if (CyribexInput.Pressed(Plugin.Settings.ShortcutValue(ThingSettings.General.AdminWindowKey), input))
        {
            if (window?.IsOpen == true) ResetWindow();
            else Open();
        }
        ThingPanelJobs.Tick();
        if (window == null) return;
        // The window closes as soon as both rights are gone or the session generation differs from
        // the one captured in Show.
        if (!CanOpen && !CanPeople || generation != CruciblePlugin.Session.Generation) { ResetWindow(); return; }
        list?.Tick();
        // Runs every frame while a player or grant row is selected; EnsureGrant drops the call
        // when the rights are cached, already requested, or a job is busy.
        if (tab == 0 && (query == "players" || query == "grants") && CanEditGrants && Selected != null) EnsureGrant(Selected.Id);
        // Only non-authority users poll. A new query waits for at least ten seconds and for an
        // idle job queue, and a reply showing no rights closes the window.
        if (!CanAdmin && !ThingPanelJobs.Busy && Time.unscaledTime >= nextSelf)
        {
            nextSelf = Time.unscaledTime + 10f;
            ThingPanelJobs.Start(["grant", "self"], lines =>
            {
                if (lines.Count > 0) ThingSelf.Apply(CruciblePlugin.Session.Generation, lines[0]);
                if (window != null && !CanPeople && !CanOpen) ResetWindow();
            }, "cyribex.thing.admin_command");
        }
        // Mutation buttons go grey for as long as any job is running.
        foreach (var action in actions) if (action != null) action.interactable = !ThingPanelJobs.Busy;
        // A language change redraws everything. The redraw waits while a dialog is open or a job
        // runs, because Draw would remove the controls they depend on.
        if (language != CyribexBlockedOptions.Language && KitAlmanacDialog.Active == null && !ThingPanelJobs.Busy)
        {
            language = CyribexBlockedOptions.Language;
            Draw();
        }
        // Shoulder buttons switch tabs only for full admins, and only while no text field is being
        // typed into and no dialog is open.
        if (!CanAdmin || CyribexInput.Typing || KitAlmanacDialog.Active != null) return;
        // Adding Length minus one before the modulo wraps backwards without going negative: from
        // tab 0 with six tabs it moves to tab 5.
        if (CyribexInput.PadDown(PadButton.ShoulderLeft)) { CyribexInput.PadConsume(PadButton.ShoulderLeft); SelectTab((tab + tabs.Length - 1) % tabs.Length); }
        if (CyribexInput.PadDown(PadButton.ShoulderRight)) { CyribexInput.PadConsume(PadButton.ShoulderRight); SelectTab((tab + 1) % tabs.Length); }
    }

    /// <summary>
    /// Full admins see the window at once. Other users without known people rights first ask the
    /// server for their own rights, then show the window or a centre-screen hint.
    /// </summary>
    public static void Open()
    {
        if (CanAdmin)
        {
            Show();
        }
        else if (Plugin.AllowsUi && Player.m_localPlayer != null)
        {
            // Only a non-authority client whose authority state is known asks for its own rights;
            // AskingSelf stays true until either the reply or the failure callback runs.
            if (CruciblePlugin.IsReady && CruciblePlugin.Session.AuthorityReady && !CruciblePlugin.Session.IsAuthority && !CanPeople)
            {
                AskingSelf = true;
                // When Start returns false no request was sent, so the block after the call
                // decides at once from the rights already known.
                if (!ThingPanelJobs.Start(["grant", "self"], lines =>
                {
                    AskingSelf = false;
                    if (lines.Count > 0) ThingSelf.Apply(CruciblePlugin.Session.Generation, lines[0]);
                    if (CanPeople || CanOpen) Show();
                    else if (Player.m_localPlayer != null) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, ThingText.Text("hint_not_admin"));
                }, "cyribex.thing.admin_command", () =>
                {
                    AskingSelf = false;
                    if (Player.m_localPlayer != null) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, ThingText.Text("hint_not_admin"));
                })) { AskingSelf = false; if (CanOpen) Show(); else if (Player.m_localPlayer != null) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, ThingText.Text("hint_not_admin")); }
            }
            else if (CanPeople || CanOpen) Show();
            else MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, ThingText.Text("hint_not_admin"));
        }
    }

    /// <summary>
    /// Always begins from a clean state by resetting any existing window, then captures the
    /// generation and language that Tick later compares against.
    /// </summary>
    static void Show()
    {
        if (!CrucibleUiPlugin.Active || !CanOpen && !CanPeople) return;
        ResetWindow();
        generation = CruciblePlugin.Session.Generation;
        language = CyribexBlockedOptions.Language;
        window = KitWindow.Create("Thing_Admin", new Vector2(1000f, 700f));
        if (window == null) return;
        title = KitAlmanacDialog.Label(window.Panel, "Title", "Thing", new Vector2(20f, -14f), new Vector2(960f, 32f), 22f);
        if (KitCanvas.Heading != null) title.font = KitCanvas.Heading;
        // Closing through the window itself also runs ResetWindow; ResetWindow unhooks this
        // handler before calling Close so it does not run twice.
        window.Closed += ResetWindow;
        window.Open();
        Draw();
    }

    /// <summary>
    /// Ignored while a job is busy, so a reply cannot land on a different tab. Offset, selection
    /// and page start over, and the query is players for tab 0, delve for tab 4, and audit for
    /// every other tab.
    /// </summary>
    static void SelectTab(int at)
    {
        if (ThingPanelJobs.Busy) return;
        tab = at; offset = 0; selected = ""; page = null;
        query = tab == 0 ? "players" : tab == 4 ? "delve" : "audit";
        Draw(true);
    }

    /// <summary>
    /// The whole content object is destroyed and recreated. refreshRows chooses between reading the
    /// page from the server again and re-rendering the cached page, which grant redraws use to keep
    /// the list.
    /// </summary>
    static void Draw(bool refreshRows = true)
    {
        if (window == null) return;
        ClearContent();
        var go = new GameObject("Thing_Content", typeof(RectTransform));
        go.transform.SetParent(window.Panel, false);
        content = (RectTransform)go.transform;
        KitAlmanacDialog.Place(content, Vector2.zero, new Vector2(1000f, 700f));
        status = KitAlmanacDialog.Label(content, "Status", "", new Vector2(220f, -620f), new Vector2(760f, 60f), 14f);
        status.richText = false;
        status.raycastTarget = false;
        // Users with people rights but no full admin get a single players or grants view. The tab
        // is forced to 0, and any other query falls back to players unless grants are editable.
        if (!CanAdmin && CanPeople)
        {
            Add("close", ResetWindow, 20f, 620f, 180f, 0, 20, false);
            if (CanConfigure) Add("tab_server_config", ThingPanelConfig.Open, 20f, 80f, 180f, 0, 1, true);
            tab = 0;
            if (query != "players" && (query != "grants" || !CanEditGrants)) query = "players";
            DrawRows(refreshRows);
            return;
        }
        // A user who can only configure gets just the close button and the server config section.
        if (!CanAdmin) { Add("close", ResetWindow, 20f, 620f, 180f, 0, 20, false); DrawServerConfig(); return; }
        var buttons = KitTabs.Place(content, tabs.Select((name, at) => new KitTab { Id = name, Caption = Ui("tab_" + name), Click = () => SelectTab(at) }).ToList(), tabs[tab], 20f, 65f, 960f);
        for (var at = 0; at < buttons.Count; at++)
        {
            // Tabs are stacked in a column 52 units apart; tab 2 sits at y -169.
            KitAlmanacDialog.Place((RectTransform)buttons[at].transform, new Vector2(20f, -65f - 52f * at), new Vector2(180f, 42f));
            Register(buttons[at], 0, at + 1);
            Tip(buttons[at].gameObject, "tab_" + tabs[at]);
        }
        Add("close", ResetWindow, 20f, 620f, 180f, 0, 20, false);
        // Tabs 0, 1 and 4 all use the paged row view; the remaining tabs draw fixed button grids.
        if (tab < 2) DrawRows(refreshRows);
        else if (tab == 2) DrawMessages();
        else if (tab == 3) DrawWorld();
        else if (tab == 4) DrawRows(refreshRows);
        else DrawServerConfig();
    }

    /// <summary>
    /// When full admins see the delegation toggle, the config button moves down from 80 to 185 to
    /// make room.
    /// </summary>
    static void DrawServerConfig()
    {
        if (!CanConfigure) { KitAlmanacDialog.Label(content, "ConfigOff", ThingText.Text("refused_disabled_by_server"), new Vector2(220f, -80f), new Vector2(740f, 60f), 16f); return; }
        var y = 80f;
        if (CanAdmin)
        {
            KitAlmanacDialog.Label(content, "DelegationLabel", Ui("settings_delegation"), new Vector2(220f, -80f), new Vector2(740f, 35f), 16f);
            // The toggle checks CanAdmin again when it changes and passes the generation captured
            // in Show along with the new value.
            var delegation = KitToggle.Create(content, "SettingsDelegation", Plugin.Settings.AllowAdminSettingsEditing, value => { if (CanAdmin) Plugin.Settings?.SetAdminSettingsEditing(value, generation); }, new Vector2(220f, -120f), new Vector2(350f, 40f), Ui("on"), Ui("off"));
            delegation.Tooltip(Ui("settings_delegation"), Ui("settings_delegation_hint"));
            Register(delegation.Button, 1, 1);
            y = 185f;
        }
        Add("tab_server_config", ThingPanelConfig.Open, 220f, y, 350f, 1, 2, true);
        KitAlmanacDialog.Label(content, "ConfigHint", Ui("config_hint"), new Vector2(220f, -y - 65f), new Vector2(740f, 80f), 14f);
    }

    /// <summary>
    /// Draws the paging buttons, the view-cycle button, a list sized to leave room for the action
    /// block below it, and that action block, then fills the list.
    /// </summary>
    static void DrawRows(bool refreshRows = true)
    {
        Add("refresh", Refresh, 220f, 65f, 180f, 1, 1);
        // Previous stops at offset 0. Next only moves when offset plus PageSize is still below the
        // page's Total, so it never passes the last page.
        Add("previous", () => { offset = Math.Max(0, offset - ThingUiPage.PageSize); Refresh(); }, 420f, 65f, 180f, 2, 1);
        Add("next", () => { if (page != null && offset + ThingUiPage.PageSize < page.Total) { offset += ThingUiPage.PageSize; Refresh(); } }, 620f, 65f, 180f, 3, 1);
        // Cycles players, permitted, admins, grants and back. The cached grant rights are cleared
        // so the toggles load again for the new view.
        if (tab == 0 && CanEditGrants) Add(query, () => { query = query == "players" ? "permitted" : query == "permitted" ? "admins" : query == "admins" ? "grants" : "players"; offset = 0; selected = ""; shownFor = ""; shownReady = false; page = null; Draw(); }, 820f, 65f, 160f, 4, 1);
        // The caption names the view the button switches to. In delve_nature the caption is
        // delve_kinds, because the next press returns to delve, whose rows are the kinds.
        if (tab == 4) Add(query == "delve" ? "delve_actions" : query == "delve_actions" ? "delve_due" : query == "delve_due" ? "delve_nearest" : query == "delve_nearest" ? "delve_nature" : "delve_kinds", () => { query = query == "delve" ? "delve_actions" : query == "delve_actions" ? "delve_due" : query == "delve_due" ? "delve_nearest" : query == "delve_nearest" ? "delve_nature" : "delve"; offset = 0; selected = ""; page = null; Draw(); }, 820f, 65f, 160f, 4, 1);
        // The caption reads ledger while audit is showing, and the press switches the query to
        // moderation.
        if (tab == 1) Add(query == "audit" ? "ledger" : "audit", () => { query = query == "audit" ? "moderation" : "audit"; offset = 0; selected = ""; page = null; Draw(); }, 820f, 65f, 160f, 4, 1);
        var identity = tab == 0 && query == "players" && CruciblePlugin.Session.Role != SessionRole.SinglePlayer;
        var editableIdentity = tab == 0 && query == "grants";
        // The list is 200 high for the player view with grant editing, 250 for the player view or
        // the grants page, and 350 otherwise.
        var height = identity && CanEditGrants ? 200f : (identity || editableIdentity ? 250f : 350f);
        list = KitVirtualList.Create(content, "Rows", new Vector2(760f, height), Row);
        if (list != null) KitAlmanacDialog.Place(list.Root, new Vector2(220f, -120f), new Vector2(760f, height));
        if (identity) DrawPlayerActions();
        else if (editableIdentity) DrawGrantPage();
        else if (tab == 0 && query != "players") DrawNativeListActions();
        else if (tab == 4) DrawDelveActions();
        else if (tab == 1 && CruciblePlugin.Session.Role != SessionRole.SinglePlayer)
            Add("unban", () => { var target = Selected; if (target == null || target.Kind != "ban") { Message(Ui("select_ban")); return; } ThingPanelForms.Confirm(window, Ui("unban") + "\n" + target.Caption, () => Send(["unban", target.Id]), null); }, 220f, 490f, 230f, 1, 20);
        if (query == "audit") Message(Ui("audit_bounded"));
        if (refreshRows) Refresh();
        else RenderRows();
    }

    /// <summary>
    /// Only tabs 0, 1 and 4 read pages. The query and offset are captured so the reply can be
    /// checked against them.
    /// </summary>
    static void Refresh()
    {
        if (window == null || tab > 1 && tab != 4) return;
        var requested = query;
        var requestedOffset = offset;
        // On tab 4 the query becomes a regeneration subcommand: delve maps to kinds, and the other
        // views drop the "delve_" prefix, so delve_due becomes due.
        ThingPanelJobs.Start(tab == 4 ? ["regeneration", requested == "delve" ? "kinds" : requested["delve_".Length..], requestedOffset.ToString(CultureInfo.InvariantCulture)] : ["ui-read", requested, requestedOffset.ToString(CultureInfo.InvariantCulture)], lines =>
        {
            // A reply for a query or offset the user has already left is dropped.
            if (query != requested || offset != requestedOffset) return;
            // A reply that fails to decode, or that names another page or offset, is shown raw in
            // the status line.
            if (!ThingUiPage.TryDecode(lines, out var next) || next.Page != requested || next.Offset != requestedOffset) { Message(string.Join("\n", lines)); return; }
            page = next;
            if (Selected == null) selected = "";
            RenderRows();
            // Shows the visible range: offset 20 with 10 rows and a total of 30 reads 21 to 30 of
            // 30. An empty page adds no 1, so the range shows the offset twice.
            Message(ThingText.Format("ui_page", page.Offset + (page.Rows.Count != 0 ? 1 : 0), page.Offset + page.Rows.Count, page.Total));
        }, "cyribex.thing.admin_command");
    }

    /// <summary>
    /// Builds one virtual row of height 72 per page row. The build callback clears the container
    /// and creates a select button; the release callback unregisters the container's controls from
    /// focus.
    /// </summary>
    static void RenderRows()
    {
        if (window == null || list == null || page == null) return;
        var rows = page.Rows.Select((row, at) => new KitVirtualRow(RowKey(row, at), 72f, rect =>
        {
            foreach (Transform child in rect) KitUnity.Retire(child.gameObject);
            var detail = row.Detail;
            // A player's detail line is blanked unless the ShowPlatformIds setting is on.
            if (row.Kind == "player" && Plugin.Settings?.Get(ThingSettings.General.ShowPlatformIds) != true) detail = "";
            var caption = query == "delve" ? ThingText.Text("delve_kind_" + row.Id.ToLowerInvariant()) : row.Caption;
            // The selected row gets a "> " prefix. The row kind is shown as a prefix except on
            // player rows and on tab 4.
            var text = (selected == RowKey(row, at) ? "> " : "") + caption + "\n" + (row.Kind == "player" || tab == 4 ? "" : row.Kind + " | ") + detail;
            // Selecting a different id drops the cached rights. Players and grants views with
            // editing redraw the whole content so the toggles follow the selection; other views
            // only re-render the rows.
            var button = KitButton.Create(rect, "Select", text, () => { selected = RowKey(row, at); if (shownFor != row.Id) { shownFor = ""; shownReady = false; } if ((query == "players" || query == "grants") && CanEditGrants) Draw(false); else RenderRows(); }, new Vector2(0, -2), new Vector2(740, 68));
            KitTooltip.Set(button.gameObject, caption, Ui("help_select"));
            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null) { label.richText = false; label.textWrappingMode = TextWrappingModes.Normal; }
            window.Focusable(button, 1, at + 2);
        }, rect => { foreach (var control in rect.GetComponentsInChildren<Selectable>(true)) window?.Unfocusable(control); })).ToArray();
        // Every render passes a new revision number with the rows.
        list.SetRows(rows, ++revision);
    }

    /// <summary>
    /// The due, nearest and nature views only get a scope note. Request and dry-run act on a
    /// selected kind in the delve view.
    /// </summary>
    static void DrawDelveActions()
    {
        if (query == "delve_due" || query == "delve_nearest" || query == "delve_nature")
        {
            KitAlmanacDialog.Label(content, "Scope", Ui(query == "delve_nature" ? "delve_nature_scope" : "delve_site_scope"), new Vector2(220f, -490f), new Vector2(760f, 100f), 14f);
            return;
        }
        Add("delve_request", () =>
        {
            var target = Selected;
            if (query != "delve" || target == null) { Message(Ui("delve_select")); return; }
            ThingPanelForms.Confirm(window, Ui("delve_request_warning") + "\n" + ThingText.Text("delve_kind_" + target.Id.ToLowerInvariant()), () => Send(["regenerate", target.Id]));
        }, 220f, 490f, 350f, 1, 20);
        Add("delve_dryrun", () =>
        {
            var target = Selected;
            var version = page?.Version;
            if (query != "delve" || target == null || string.IsNullOrEmpty(version)) { Message(Ui("delve_select")); return; }
            // The default value is on when the row kind is dry_on. The command carries the page's
            // Version, and the button refuses to act when that Version is empty.
            ThingPanelForms.Open(Ui("delve_dryrun"), Ui("delve_dryrun_hint"), [Ui("delve_dryrun")], [target.Kind == "dry_on" ? "on" : "off"], values => ["regeneration", "dryrun", target.Id, values[0], version], true);
        }, 610f, 490f, 350f, 2, 20);
        KitAlmanacDialog.Label(content, "Scope", Ui("delve_scope"), new Vector2(220f, -545f), new Vector2(760f, 65f), 14f);
    }

    /// <summary>
    /// The admin list is read-only unless the AdminListEditable setting is on. The permit list
    /// shows no actions in single player.
    /// </summary>
    static void DrawNativeListActions()
    {
        var admins = query == "admins";
        if (admins && Plugin.Settings?.Get(ThingSettings.General.AdminListEditable) != true)
        {
            KitAlmanacDialog.Label(content, "ReadOnly", Ui("admin_readonly"), new Vector2(220f, -490f), new Vector2(760f, 60f), 14f);
            return;
        }
        if (!admins && CruciblePlugin.Session.Role == SessionRole.SinglePlayer) return;
        // The form has one platform id field, and its value becomes the last argument of the admin
        // add or permit command.
        Add(admins ? "admin_add" : "permit", () => ThingPanelForms.Open(Ui(admins ? "admin_add" : "permit"), "", [Ui("platform_id")], [""], vs => admins ? ["admin", "add", vs[0]] : ["permit", vs[0]], true), 220f, 490f, 350f, 1, 20);
        // Removal needs a selected row whose kind matches the list, admin or permit, and a
        // confirmation before sending.
        Add(admins ? "admin_remove" : "unpermit", () => { var target = Selected; if (target == null || target.Kind != (admins ? "admin" : "permit")) { Message(Ui("select_identity")); return; } ThingPanelForms.Confirm(window, Ui(admins ? "admin_remove" : "unpermit") + "\n" + target.Id, () => Send(admins ? ["admin", "remove", target.Id] : ["unpermit", target.Id]), null); }, 610f, 490f, 350f, 2, 20);
    }

    /// <summary>
    /// Needs a selected player row and a confirmation. Send routes goto and bring through the
    /// teleport channel.
    /// </summary>
    static void Teleport(string verb)
    {
        var target = Selected;
        if (target == null || target.Kind != "player") { Message(Ui("select_player")); return; }
        ThingPanelForms.Confirm(window, Ui(verb) + "\n" + target.Caption, () => Send([verb, target.Id]));
    }

    /// <summary>
    /// Needs a selected player row. Mute and tempban ask for a duration and a reason, the rest for
    /// a reason only. Without settings the defaults are "30m" for mute and "24h" for tempban.
    /// </summary>
    static void Moderate(string verb)
    {
        var target = Selected;
        if (target == null || target.Kind != "player") { Message(Ui("select_player")); return; }
        bool mute = verb == "mute", temporary = verb == "tempban" || mute;
        var title = Ui(verb);
        var detail = target.Caption;
        var captions = temporary ? [Ui(mute ? "mute_duration" : "duration"), Ui("reason")] : new[] { Ui("reason") };
        var defaults = temporary ? [mute ? (Plugin.Settings?.Get(ThingSettings.Moderation.MuteDefaultMinutes) ?? 30).ToString(CultureInfo.InvariantCulture) + "m" : (Plugin.Settings?.Get(ThingSettings.Moderation.TempBanDefaultHours) ?? 24).ToString(CultureInfo.InvariantCulture) + "h", ""] : new[] { "" };
        // The final argument to Open is true for every verb except warn and mute.
        ThingPanelForms.Open(title, detail, captions, defaults, values => temporary ? [verb, target.Id, values[0], values[1]] : [verb, target.Id, values[0]], verb is not "warn" and not "mute");
    }

    /// <summary>
    /// In single player only saving the world is offered, along with a note that no other players
    /// are present.
    /// </summary>
    static void DrawMessages()
    {
        if (CruciblePlugin.Session.Role == SessionRole.SinglePlayer)
        {
            Add("save_world", () => Send(["save"]), 220f, 80f, 350f, 1, 1);
            KitAlmanacDialog.Label(content, "NoOthers", ThingText.Text("refused_no_other_players"), new Vector2(220f, -160f), new Vector2(740f, 110f), 16f);
            return;
        }
        // Typing exactly top-left into the first field sends saytop; anything else sends say.
        Add("broadcast", () => ThingPanelForms.Open(Ui("broadcast"), "", [Ui("top_left"), Ui("text")], ["", ""], vs => [vs[0] == "top-left" ? "saytop" : "say", vs[1]], false), 220f, 80f, 350f, 1, 1);
        Add("shutdown", () => ThingPanelForms.Open(Ui("shutdown"), "", [Ui("minutes")], ["5"], vs => ["shutdown", vs[0]], true), 610f, 80f, 350f, 2, 1);
        Add("cancel_shutdown", () => Send(["cancelshutdown"]), 220f, 145f, 350f, 1, 2);
        Add("save_world", () => Send(["save"]), 610f, 145f, 350f, 2, 2);
        Add("motd", ThingPanelMessages.Motd, 220f, 210f, 350f, 1, 3);
        Add("announcements", ThingPanelMessages.Announcements, 610f, 210f, 350f, 2, 3);
    }

    /// <summary>
    /// When the world tools module is inactive, only an explanatory label is drawn.
    /// </summary>
    static void DrawWorld()
    {
        if (!ThingModules.Active(ThingModule.WorldTools))
        {
            KitAlmanacDialog.Label(content, "StepAside", Ui("world_step_aside"), new Vector2(220f, -80f), new Vector2(740f, 100f), 16f);
            return;
        }
        Add("seed", () => Send(["seed"]), 220f, 80f, 350f, 1, 1);
        // Any non-blank text in the freeze field appends "freeze" to the time command.
        Add("time", () => ThingPanelForms.Open(Ui("time"), "", [Ui("clock"), Ui("freeze")], ["12:00", ""], vs => vs[1].Trim().Length == 0 ? ["time", vs[0]] : ["time", vs[0], "freeze"], false), 610f, 80f, 350f, 2, 1);
        Add("resume_time", () => Send(["resumetime"]), 220f, 145f, 350f, 1, 2);
        Add("ward_on", () => WorldCommand(["ward", "on"]), 610f, 145f, 350f, 2, 2);
        Add("ward_off", () => WorldCommand(["ward", "off"]), 220f, 210f, 350f, 1, 3);
        Add("terrain", () => ThingPanelWorld.Terrain(), 610f, 210f, 350f, 2, 3);
        Add("drops", () => ThingPanelWorld.Drops(), 220f, 275f, 350f, 1, 4);
        Add("delve_reset_nearest", () => ThingPanelForms.Confirm(window, Ui("delve_reset_nearest_warning"), () => Send(["resetdungeons", "nearest"])), 610f, 275f, 350f, 2, 4);
        Add("regenerate_nature", () => ThingPanelForms.Confirm(window, Ui("regenerate_nature_warning"), () => Send(["regenerate", "nature"])), 220f, 340f, 350f, 1, 5);
        Add("reset_resources", () => ThingPanelForms.Confirm(window, Ui("reset_resources_warning"), () => Send(["resetresources"])), 610f, 340f, 350f, 2, 5);
        Add("pickup_radius", () => ThingPanelWorld.Pickup(), 220f, 405f, 350f, 1, 6);
    }

    /// <summary>
    /// Ward commands run through ThingWard.Run instead of the job queue, and the status line is
    /// updated only when it returns true.
    /// </summary>
    static void WorldCommand(string[] args)
    {
        if (!CanAdmin || ThingPanelJobs.Busy) return;
        if (ThingWard.Run(args))
            Message(Ui("world_console_result"));
    }

    /// <summary>
    /// The common route for server commands. The reply lines go to the status line, grant replies
    /// refresh the cached rights, and a grant add or remove reloads the list from the first page.
    /// </summary>
    internal static void Send(string[] args)
    {
        if (!CanAdmin && !CanPeople) return;
        // goto and bring go through the teleport channel; every other command uses the admin
        // command channel.
        ThingPanelJobs.Start(args, lines =>
        {
            Message(string.Join("\n", lines));
            if (args.Length > 1 && args[0] == "grant") RememberGrant(args[1], lines);
            if (args.Length > 2 && args[0] == "grant" && (args[2] == "add" || args[2] == "remove")) { offset = 0; selected = ""; shownFor = ""; shownReady = false; page = null; Refresh(); }
        }, args.Length != 0 && args[0] is "goto" or "bring" ? "cyribex.thing.teleport" : "cyribex.thing.admin_command");
    }

    /// <summary>
    /// The click handler checks rights again at click time. Configure-only users can use only the
    /// config and close buttons, and people-only users can use close and any tab 0 button. Mutation
    /// buttons do nothing while a job runs and are listed for greying.
    /// </summary>
    static void Add(string key, Action click, float x, float y, float width, int gridX, int gridY, bool mutation = true)
    {
        var button = KitButton.Create(content, key, Ui(key), () => { if (CanAdmin || CanConfigure && (key == "tab_server_config" || key == "close") || CanPeople && (key == "close" || tab == 0)) { if (!mutation || !ThingPanelJobs.Busy) click(); } }, new Vector2(x, -y), new Vector2(width, 40f));
        Tip(button.gameObject, key);
        Register(button, gridX, gridY);
        if (mutation) actions.Add(button);
    }
    /// <summary>
    /// Maps a caption key to its help text key. Keys not listed fall back to "help_" plus the key.
    /// </summary>
    internal static void Tip(GameObject control, string key)
    {
        var body = key switch
        {
            "players" or "permitted" or "admins" or "grants" => "help_identity_lists",
            "ledger" or "audit" => "help_moderation_views",
            "delve_due" or "delve_actions" or "delve_nearest" or "delve_nature" or "delve_kinds" => "help_delve_views",
            "delve_request" => "delve_request_warning",
            "delve_dryrun" => "delve_dryrun_hint",
            "delve_reset_nearest" => "delve_reset_nearest_warning",
            "regenerate_nature" => "regenerate_nature_warning",
            "reset_resources" => "reset_resources_warning",
            "pickup_radius" => "pickup_radius_hint",
            "tab_server_config" => "config_hint",
            "clear" => "clear_announcements_warning",
            "grant_subadmin" => "help_grant_subadmin",
            "subadmin_revoke_self" => "subadmin_revoke_self_hint",
            _ => "help_" + key
        };
        KitTooltip.Set(control, Ui(key), Ui(body));
    }
    /// <summary>
    /// Records the control for cleanup in ClearContent and places it at grid cell (x, y) for pad
    /// and keyboard focus.
    /// </summary>
    static void Register(Selectable control, int x, int y) { controls.Add(control); window.Focusable(control, x, y); }
    /// <summary>
    /// Dropped silently when there is no status label, for example after ClearContent and before
    /// the next Draw.
    /// </summary>
    internal static void Message(string text) { if (status != null) status.text = text; }

    /// <summary>
    /// Disposes the list, unregisters every focus entry and empties both control lists before
    /// retiring the content object, so no focus entry points at a destroyed control.
    /// </summary>
    static void ClearContent()
    {
        list?.Dispose();
        list = null;
        foreach (var control in controls) window?.Unfocusable(control);
        controls.Clear();
        actions.Clear();
        status = null;
        if (content != null) KitUnity.Retire(content.gameObject);
        content = null;
    }

    /// <summary>
    /// A dialog is disposed only if its panel lies inside this window. State, the job queue and the
    /// sub-panels are reset, and window is set to null before the old one is unhooked, closed and
    /// destroyed.
    /// </summary>
    static void ResetWindow()
    {
        var dialog = KitAlmanacDialog.Active;
        if (dialog != null && window != null && dialog.Panel != null && dialog.Panel.IsChildOf(window.Panel)) dialog.Dispose();
        AskingSelf = false;
        shownFor = ""; shownReady = false; grantAsk = "";
        ThingInventoryWindow.Close();
        ThingPanelJobs.Reset(); ThingPanelWorld.Reset(); ThingPanelMessages.Reset(); ThingPanelConfig.Reset();
        ClearContent();
        var current = window;
        window = null; title = null; page = null; selected = "";
        if (current != null)
        {
            current.Closed -= ResetWindow;
            current.Close();
            current.Destroy();
        }
    }

    /// <summary>
    /// Besides closing the window, it forgets the learned self rights and resets the menu.
    /// </summary>
    public static void Shutdown()
    {
        AskingSelf = false;
        ThingSelf.Clear();
        ResetWindow();
        ThingPanelMenu.Reset();
    }

    /// <summary>
    /// Action rows sit 46 apart, starting at 330 when grants are editable (the list is shorter) and
    /// at 390 otherwise. The kick to unmute moderation buttons are offered only to grant editors.
    /// </summary>
    static void DrawPlayerActions()
    {
        var y = CanEditGrants ? 330f : 390f;
        if (CanEditGrants)
        {
            Add("kick", () => Moderate("kick"), 220f, y, 170f, 1, 20);
            Add("ban", () => Moderate("ban"), 410f, y, 170f, 2, 20);
            Add("tempban", () => Moderate("tempban"), 600f, y, 170f, 3, 20);
            Add("warn", () => Moderate("warn"), 790f, y, 190f, 4, 20);
            Add("mute", () => Moderate("mute"), 220f, y + 46f, 170f, 1, 21);
            Add("unmute", () => { var id = SelectedPlayer(); if (id == null) return; Send(["unmute", id]); }, 410f, y + 46f, 170f, 2, 21);
        }
        // Teleport needs the right, or a held Bring action, and the action must be visible in the
        // catalog.
        if (Holds(AdminRight.Teleport) && ActionCatalog.Visible(ThingAction.Bring, ThingModules.StepAside.AdminToolLoaded))
        {
            Add("goto", () => Teleport("goto"), 600f, y + 46f, 170f, 3, 21);
            Add("bring", () => Teleport("bring"), 790f, y + 46f, 190f, 4, 21);
        }
        if (Holds(AdminRight.Freeze))
        {
            Add("freeze_player", () => { var id = SelectedPlayer(); if (id == null) return; Send(["freeze", id]); }, 220f, y + 92f, 170f, 1, 22);
            Add("unfreeze_player", () => { var id = SelectedPlayer(); if (id == null) return; Send(["unfreeze", id]); }, 410f, y + 92f, 170f, 2, 22);
        }
        // Inventory viewing only opens a window for the selected player; changes made there are
        // governed by CanMutateInventory.
        if (CanViewInventory)
        {
            Add("inventory", () =>
            {
                var target = Selected;
                if (target == null || target.Kind != "player") { Message(Ui("select_player")); return; }
                ThingInventoryWindow.Open(target.Id, target.Caption);
            }, 600f, y + 92f, 360f, 3, 22);
        }
        // Grant editors get the rights toggles below the actions. A holder of SubAdmin who cannot
        // edit grants instead gets a confirmed button that gives up that right.
        if (CanEditGrants) DrawGrantToggles(y + 146f);
        else if ((ThingSelf.Held & AdminRight.SubAdmin) != 0)
        {
            Add("subadmin_revoke_self", () => ThingPanelForms.Confirm(window, Ui("subadmin_revoke_self_confirm"), () => Send(["grant", "self", "subadmin", "off"])), 220f, y + 146f, 350f, 1, 23);
        }
    }

    /// <summary>
    /// Adds an id field with an add button, a remove button for the selected grant row, and the
    /// toggles for the selection. Add accepts the id only when GameListIdentity.Valid passes.
    /// </summary>
    static void DrawGrantPage()
    {
        var field = KitTextField.Create(content, "GrantId", KitFieldMode.Text, new Vector2(220f, -390f), new Vector2(360f, 40f), null, Ui("platform_id"));
        if (field != null)
        {
            window.Focusable(field.Input, 1, 20); controls.Add(field.Input);
            KitTooltip.Set(field.Input.gameObject, Ui("grant_add"), Ui("help_grant_add"));
        }
        Add("grant_add", () => { var id = field == null ? "" : field.Text.Trim(); if (!GameListIdentity.Valid(id)) { Message(Ui("help_grant_add")); return; } Send(["grant", id, "add"]); }, 600f, 390f, 170f, 2, 20);
        Add("grant_remove", () => { var target = Selected; if (target == null || target.Kind != "grant") { Message(Ui("permissions_empty")); return; } ThingPanelForms.Confirm(window, Ui("help_grant_remove") + "\n" + target.Id, () => Send(["grant", target.Id, "remove"]), null); }, 790f, 390f, 170f, 3, 20);
        DrawGrantToggles(450f);
    }

    /// <summary>
    /// Three states: a hint when no player or grant row is selected, a wait label while rights are
    /// not cached for the selection, and the toggles. The wait label shows the failure text when
    /// shownFor matches, the rights are not ready and no request is pending.
    /// </summary>
    static void DrawGrantToggles(float y)
    {
        var target = CanEditGrants ? Selected : null;
        if (!CanEditGrants) return;
        if (target == null || target.Kind is not ("player" or "grant")) { KitAlmanacDialog.Label(content, "GrantEmpty", Ui("permissions_empty"), new Vector2(220f, -y), new Vector2(740f, 30f), 14f); return; }
        if (!shownReady || shownFor != target.Id)
        {
            KitAlmanacDialog.Label(content, "GrantWait", Ui(shownFor == target.Id && !shownReady && grantAsk.Length == 0 ? "permissions_failed" : "permissions_loading"), new Vector2(220f, -y), new Vector2(740f, 30f), 14f);
            EnsureGrant(target.Id); return;
        }
        var id = target.Id;
        // Switching sub-admin off is sent at once, while switching it on needs two separate
        // confirmations first.
        var subadmin = KitToggle.Create(content, "Grant_subadmin", (shown & AdminRight.SubAdmin) != 0, value =>
        {
            // Clicks are ignored while busy, before the rights are loaded, or when the toggle's id
            // is no longer the current selection.
            if (!CanEditGrants || ThingPanelJobs.Busy || !shownReady || shownFor != id || !GrantReply.IsCurrent(id, Selected?.Id ?? "")) return;
            // A reply that updates the cache redraws the content; otherwise a failure is reported
            // only if the id is still selected.
            if (!value) { ThingPanelJobs.Start(["grant", id, "subadmin", "off"], lines => { if (RememberGrant(id, lines)) Draw(false); else if (GrantReply.IsCurrent(id, Selected?.Id ?? "")) GrantFailed(id); }, "cyribex.thing.admin_command", () => { if (GrantReply.IsCurrent(id, Selected?.Id ?? "")) GrantFailed(id); }); return; }
            var confirm1 = string.Format(Ui("subadmin_confirm_1"), target.Caption + "\n" + id);
            var confirm2 = string.Format(Ui("subadmin_confirm_2"), target.Caption + "\n" + id);
            ThingPanelForms.Confirm(window, confirm1, () => ThingPanelForms.Confirm(window, confirm2, () =>
                ThingPanelJobs.Start(["grant", id, "subadmin", "on"], lines => { if (RememberGrant(id, lines)) Draw(false); else if (GrantReply.IsCurrent(id, Selected?.Id ?? "")) GrantFailed(id); }, "cyribex.thing.admin_command", () => { if (GrantReply.IsCurrent(id, Selected?.Id ?? "")) GrantFailed(id); }), null, false));
        }, new Vector2(220f, -y), new Vector2(350f, 36f), Ui("grant_subadmin"), Ui("grant_subadmin"));
        if (subadmin != null)
        {
            subadmin.Tooltip(Ui("grant_subadmin"), Ui("help_grant_subadmin"));
            Register(subadmin.Button, 1, 29);
            actions.Add(subadmin.Button);
        }
        y += 42f;
        // flags and names are parallel arrays and must keep the same order, because each name
        // builds the command and the captions for the flag at the same index.
        var flags = new[] { AdminRight.World, AdminRight.Spawn, AdminRight.Teleport, AdminRight.Freeze, AdminRight.Inventory, AdminRight.Ward };
        var names = new[] { "world", "spawn", "teleport", "freeze", "inventory", "ward" };
        for (var at = 0; at < flags.Length; at++)
        {
            var flag = flags[at];
            var name = names[at];
            // Three toggles per row, 250 apart and 46 between rows. Index 4 lands at x 470, one
            // row down.
            var toggle = KitToggle.Create(content, "Grant_" + name, (shown & flag) == flag, value =>
            {
                if (!CanEditGrants || ThingPanelJobs.Busy || !shownReady || shownFor != id || !GrantReply.IsCurrent(id, Selected?.Id ?? "")) return;
                ThingPanelJobs.Start(["grant", id, name, value ? "on" : "off"], lines => { if (RememberGrant(id, lines)) Draw(false); else if (GrantReply.IsCurrent(id, Selected?.Id ?? "")) GrantFailed(id); }, "cyribex.thing.admin_command", () => { if (GrantReply.IsCurrent(id, Selected?.Id ?? "")) GrantFailed(id); });
            }, new Vector2(220f + at % 3 * 250f, -y - at / 3 * 46f), new Vector2(230f, 36f), Ui("grant_" + name), Ui("grant_" + name));
            if (toggle != null)
            {
                toggle.Tooltip(Ui("grant_" + name), Ui("help_grant_" + name));
                // Focus grid columns 1 to 3 and rows from 30, matching the visual layout.
                Register(toggle.Button, 1 + at % 3, 30 + at / 3);
                actions.Add(toggle.Button);
            }
        }
    }
    /// <summary>
    /// Skips when the id is empty, already cached (including a failed read, which is not tried
    /// again while that id stays selected), already requested, or a job is busy.
    /// </summary>
    static void EnsureGrant(string id)
    {
        if (!CanEditGrants || id.Length == 0 || shownFor == id || grantAsk == id || ThingPanelJobs.Busy) return;
        grantAsk = id;
        // A reply that arrives after the selection has moved is ignored. A redraw is held back
        // while a dialog is open.
        ThingPanelJobs.Start(["grant", "get", id], lines => { grantAsk = ""; if (!GrantReply.IsCurrent(id, Selected?.Id ?? "")) return; if (!RememberGrant(id, lines)) GrantFailed(id); else if (window != null && KitAlmanacDialog.Active == null) Draw(false); }, "cyribex.thing.admin_command", () => { grantAsk = ""; if (GrantReply.IsCurrent(id, Selected?.Id ?? "")) GrantFailed(id); });
    }
    /// <summary>
    /// Sets shownFor without shownReady, so DrawGrantToggles shows the failure text and EnsureGrant
    /// does not ask again.
    /// </summary>
    static void GrantFailed(string id)
    {
        shownFor = id; shownReady = false;
        if (window != null && KitAlmanacDialog.Active == null) Draw(false);
        Message(Ui("permissions_failed"));
    }
    /// <summary>
    /// GrantReply.TryRead checks the reply against both the requested id and the current selection;
    /// only on success are the rights cached as ready.
    /// </summary>
    static bool RememberGrant(string id, IReadOnlyList<string> lines)
    {
        if (!GrantReply.TryRead(id, Selected?.Id ?? "", lines, out var rights)) return false;
        shownFor = id; shown = rights; shownReady = true; return true;
    }
    /// <summary>
    /// Returns null and shows a hint when no player row is selected.
    /// </summary>
    static string SelectedPlayer()
    {
        var target = Selected;
        if (target == null || target.Kind != "player") { Message(Ui("select_player")); return null; }
        return target.Id;
    }
}
