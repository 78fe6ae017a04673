/*
 * Drives two admin dialogs: a message-of-the-day form and a paged announcement editor. The
 * message-of-the-day path fetches the current text and opens a one-field form whose result becomes
 * a set or clear command carrying the fetched version. The announcement editor keeps its dialog,
 * list, current page, offset and selection in static fields, so one editor exists at a time.
 * Announcements resets any previous editor and builds the dialog, Refresh requests a page and
 * Render rebuilds rows from it. Add, Edit, Remove and Clear pass the Ready gate and send commands
 * tagged with a version, while Reset and Release tear the state down.
 */
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Thing.UI;
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Thing.Runtime;

internal static class ThingPanelMessages
{
    /// <summary>
    /// State of the open editor; Release clears all of it except offset and revision, and
    /// Announcements sets offset back to 0.
    /// </summary>
    static KitAlmanacDialog? editor;
    static KitVirtualList? list;
    static ThingUiPage? page;
    static int offset, selected = -1;
    /// <summary>
    /// Incremented on every Render and handed to SetRows with each new row set; it is never reset.
    /// </summary>
    static long revision;
    static TMP_Text? status;

    internal static void Motd() =>
        ThingPanelJobs.Start(["motd", "get"], reply =>
        {
            // A reply that does not decode as a motd document is shown raw. Otherwise a blank or
            // whitespace-only result becomes a clear command, and any other text becomes a set
            // command with the packed text; both carry the version read here.
            if (!Communication.MessageDocument.TryDecode(reply, out var document) || document.Kind != "motd")
                ThingPanel.Message(string.Join("\n", reply));
            else
                ThingPanelForms.Open(ThingPanel.Ui("motd"), ThingPanel.Ui("motd_hint"), [ThingPanel.Ui("text")], [document.Text], values => values[0].Trim().Length == 0 ? ["motd","clear",document.Version] : ["motd","set",document.Version,.. Communication.MessageEditing.Pack(values[0])], true);
        }, "cyribex.thing.admin_command", null);

    /// <summary>
    /// Opens the announcement editor over the admin window: a page of announcements with add,
    /// edit, remove and clear. Closing the dialog any way releases its state.
    /// </summary>
    internal static void Announcements()
    {
        if (ThingPanel.Window == null || !ThingPanel.CanAdmin) return;
        // Any earlier editor is closed first, so a second call replaces the dialog instead of
        // stacking another.
        Reset();
        var created = KitAlmanacDialog.Create(ThingPanel.Window, ThingPanel.Ui("announcements"), new Vector2(800f, 660f));
        if (created == null) return;
        editor = created; offset = 0;
        // The identity check means a dialog that has already been replaced cannot release the
        // newer editor's state when it closes.
        created.Own(() => { if (editor == created) Release(); });
        list = KitVirtualList.Create(created.Panel, "Rows", new Vector2(760f, 400f), ThingPanel.Row);
        if (list != null) KitAlmanacDialog.Place(list.Root, new Vector2(20f, -65f), new Vector2(760f, 400f));
        status = KitAlmanacDialog.Label(created.Panel, "Status", "", new Vector2(20f, -575f), new Vector2(760f, 70f), 14f);
        // Status shows raw server replies, so rich text is off and any tags in them appear as
        // literal text.
        status.richText = false;
        // Each control is a 180 by 40 button with a tooltip under the same key, placed in focus
        // grid rows 20 and 21, below the list rows, which start at row 1.
        void Control(string key, Action click, float x, float y, int gridX, int gridY)
        {
            var button = KitButton.Create(created.Panel, key, ThingPanel.Ui(key), click, new Vector2(x, -y), new Vector2(180f, 40f));
            ThingPanel.Tip(button.gameObject, key);
            created.Window.Focusable(button, gridX, gridY);
        }
        Control("add", Add, 20f, 475f, 0, 20);
        Control("edit", Edit, 213f, 475f, 1, 20);
        Control("remove", Remove, 406f, 475f, 2, 20);
        Control("clear", Clear, 600f, 475f, 3, 20);
        Control("refresh", () => { if (!ThingPanelJobs.Busy) Refresh(); }, 20f, 525f, 0, 21);
        // Pages hold ThingUiPage.PageSize rows; previous stops at 0 and next at the last page.
        Control("previous", () => { if (ThingPanelJobs.Busy || offset == 0) return; offset = Math.Max(0, offset - ThingUiPage.PageSize); Refresh(); }, 213f, 525f, 1, 21);
        // Next is refused once offset + PageSize reaches Total, so with Total 0 neither paging
        // button moves.
        Control("next", () => { if (ThingPanelJobs.Busy || page == null || offset + ThingUiPage.PageSize >= page.Total) return; offset += ThingUiPage.PageSize; Refresh(); }, 406f, 525f, 2, 21);
        // Close goes through Reset, which disposes the dialog and clears the shared state.
        Control("close", Reset, 600f, 525f, 3, 21);
        Refresh();
    }

    static void Refresh()
    {
        // The editor and offset are captured so that a reply arriving after the dialog was
        // replaced, or after paging moved on, is dropped.
        var current = editor;
        var requestedOffset = offset;
        if (current == null) return;
        ThingPanelJobs.Start(["announce","list",offset.ToString(CultureInfo.InvariantCulture)], reply =>
        {
            if (editor != current || offset != requestedOffset) return;
            // A reply that does not decode, is for another page, has an empty version or is for a
            // different offset is shown raw and the current page is kept.
            if (!ThingUiPage.TryDecode(reply, out var next) || next.Page != "announcements" || next.Version.Length == 0 || next.Offset != requestedOffset)
            {
                if (status != null) status.text = string.Join("\n", reply);
                return;
            }
            page = next;
            // The selection is cleared because it indexed rows of the previous page.
            selected = -1;
            Render();
            if (status != null)
                status.text = ThingText.Format("ui_page", offset + (page.Rows.Count == 0 ? 0 : 1), offset + page.Rows.Count, page.Total);
        }, "cyribex.thing.admin_command", null);
    }

    static void Render()
    {
        if (list == null || editor == null || page == null) return;
        var current = editor;
        // Each row is 72 units tall. Its build callback clears the rect and adds one button, and
        // its second callback unregisters the row's selectables from focus. Focus row at+1 keeps
        // rows ahead of the control rows.
        list.SetRows(page.Rows.Select((row,at)=>new KitVirtualRow(row.Id,72f,rect =>
        {
            foreach (Transform child in rect) KitUnity.Retire(child.gameObject);
            // The "> " marker appears when the row Id equals the selected index written as an
            // invariant string.
            var caption = (selected.ToString(CultureInfo.InvariantCulture)==row.Id?"> ":"") +
                ThingText.Format("ui_announcement_every", row.Caption)+"\n"+row.Detail;
            // NumberStyles.None accepts only plain digits, so an Id with a sign or spaces cannot
            // be selected. A click re-renders the list to move the marker.
            var button = KitButton.Create(rect,"Select",caption,()=>{if(int.TryParse(row.Id,NumberStyles.None,CultureInfo.InvariantCulture,out var index)){selected=index;Render();}},new(0,-2),new(740,68));
            var text = button.GetComponentInChildren<TMP_Text>(true);
            if (text!=null){text.richText=false;text.textWrappingMode=TextWrappingModes.Normal;}
            current.Window.Focusable(button,0,at+1);
        },rect=>{foreach(var control in rect.GetComponentsInChildren<Selectable>(true))current.Window.Unfocusable(control);})).ToArray(), ++revision);
    }

    /// <summary>
    /// Requires an open editor, a loaded page whose version MessageEditing.Version accepts, admin
    /// rights and no running job.
    /// </summary>
    static bool Ready => editor != null && page != null && Communication.MessageEditing.Version(page.Version) && ThingPanel.CanAdmin && !ThingPanelJobs.Busy;

    static void Add()
    {
        if (!Ready) return;
        // The version is captured now, so the add command refers to the page that was shown when
        // Add was pressed. The form defaults to a 30-minute repeat.
        var version = page!.Version;
        ThingPanelForms.Open(ThingPanel.Ui("add_announcement"),ThingPanel.Ui("announcement_hint"),[ThingPanel.Ui("repeat_minutes"),ThingPanel.Ui("text")],["30",""],
            values => ["announce","add",version,values[0],.. Communication.MessageEditing.Pack(values[1])], true);
    }

    static void Edit()
    {
        // Edit fetches the announcement again instead of using the row text, and accepts the reply
        // only if its index matches the one requested.
        if (!Ready || selected < 0) { ThingPanel.Message(ThingPanel.Ui("select_announcement")); return; }
        var current = editor; var index = selected;
        ThingPanelJobs.Start(["announce","get",index.ToString(CultureInfo.InvariantCulture)], lines =>
        {
            if (editor!=current) return;
            if (!Communication.MessageDocument.TryDecode(lines, out var document) || document.Kind != "announce" || document.Index != index)
            {
                if (status != null) status.text = string.Join("\n", lines);
                return;
            }
            ThingPanelForms.Open(ThingPanel.Ui("edit_announcement"),ThingPanel.Ui("announcement_hint"),[ThingPanel.Ui("repeat_minutes"),ThingPanel.Ui("text")],[document.Minutes.ToString(CultureInfo.InvariantCulture),document.Text],
                values => ["announce","set",document.Version,document.Index.ToString(CultureInfo.InvariantCulture),values[0],.. Communication.MessageEditing.Pack(values[1])], true);
        }, "cyribex.thing.admin_command", null);
    }

    static void Remove()
    {
        if (!Ready || selected < 0) { ThingPanel.Message(ThingPanel.Ui("select_announcement")); return; }
        var current=editor!; var version=page!.Version; var index=selected;
        // Confirming disposes the editor before the remove command is sent, so no refresh follows
        // here.
        ThingPanelForms.Confirm(current.Window,ThingPanel.Ui("remove_announcement"),()=>{current.Dispose();ThingPanel.Send(["announce","remove",version,index.ToString(CultureInfo.InvariantCulture)]);},null,false);
    }

    static void Clear()
    {
        if (!Ready) return;
        var current=editor!; var version=page!.Version;
        ThingPanelForms.Confirm(current.Window,ThingPanel.Ui("clear_announcements_warning"),()=>{current.Dispose();ThingPanel.Send(["announce","clear",version]);},null,false);
    }

    static void Release()
    {
        // The editor is not disposed here: this runs from the dialog's own close callback, or from
        // Reset after Reset has already disposed it.
        list?.Dispose(); list=null; editor=null; page=null; status=null; selected=-1;
    }

    internal static void Reset()
    {
        var old=editor;
        // The field is cleared before Dispose so that if the close callback runs, its identity
        // check fails; Release then runs once, below.
        editor=null;
        old?.Dispose();
        Release();
    }
}
