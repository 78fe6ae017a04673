/*
 * Browses and edits the server's configuration from the admin window through a single static
 * dialog. Open builds the dialog and its buttons. Refresh asks for a page of files or of one
 * file's entries, and Render draws that page into the virtual list. Inspect either opens a YAML
 * file, drills into a file, or fetches one entry for Edit, which picks an editor from the entry's
 * shape and attributes. Editors pass values through Validate, Save and Commit, which confirms
 * before sending. Every reply callback compares the dialog, file and offset captured at request
 * time with the current ones and drops stale replies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Thing.ConfigEditing.Editors;
using ZalraRia.Thing.ConfigEditing.Values;
using ZalraRia.Thing.RemoteConfig;
using ZalraRia.Thing.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Thing.Runtime;

internal static partial class ThingPanelConfig
{
    static KitAlmanacDialog? dialog;
    static KitVirtualList? list;
    static ThingUiPage? page;
    static TMP_Text? status;
    /// <summary>
    /// An empty file means the file list is showing; selected holds the Id of the highlighted row;
    /// offset is the index of the first row on the current page.
    /// </summary>
    static string file=""; static string selected=""; static int offset;
    /// <summary>
    /// revision grows by one on each Render and is handed to SetRows with the new rows.
    /// </summary>
    static readonly CultureInfo Inv=CultureInfo.InvariantCulture; static long revision;

    /// <summary>
    /// Opens the config browser over the admin window: the file list first, then a file's entries.
    /// Closing the dialog any way releases its state.
    /// </summary>
    internal static void Open()
    {
        if(ThingPanel.Window==null||!ThingPanel.CanConfigure)return;
        // Disposes any earlier browser first, so only one dialog owns the shared state.
        Reset();
        KitAlmanacDialog? created=KitAlmanacDialog.Create(ThingPanel.Window,ThingPanel.Ui("tab_server_config"),new Vector2(820,660));if(created is null)return;
        dialog=created;offset=0;
        // Releases state only if this dialog is still current, so an older dialog's disposal
        // cannot wipe a newer one's state.
        created.Own(()=>{if(dialog==created)Release();});
        list=KitVirtualList.Create(created.Panel,"Rows",new Vector2(780,400),ThingPanel.Row);
        if(list!=null)KitAlmanacDialog.Place(list.Root,new Vector2(20,-65),new Vector2(780,400));
        // Rich text is off so server text is shown literally.
        status=KitAlmanacDialog.Label(created.Panel,"Status","",new Vector2(20,-575),new Vector2(780,70),14);status.richText=false;
        Button open=KitButton.Create(created.Panel,"config_open",ThingPanel.Ui("config_open"),Inspect,new Vector2(20,-475),new Vector2(250,40));
        KitTooltip.Set(open.gameObject,ThingPanel.Ui("config_open"),ThingPanel.Ui("config_hint"));created.Window.Focusable(open,0,20);
        // Back leaves a file's entries for the file list; it waits while a request runs, so the
        // view and the reply cannot disagree.
        Button back=KitButton.Create(created.Panel,"config_back",ThingPanel.Ui("config_back"),()=>{if(file.Length==0||ThingPanelJobs.Busy)return;file="";offset=0;selected="";Refresh();},new Vector2(285,-475),new Vector2(250,40));
        KitTooltip.Set(back.gameObject,ThingPanel.Ui("config_back"),ThingPanel.Ui("config_hint"));created.Window.Focusable(back,1,20);
        Button close=KitButton.Create(created.Panel,"close",ThingPanel.Ui("close"),Reset,new Vector2(550,-475),new Vector2(250,40));
        ThingPanel.Tip(close.gameObject,"close");created.Window.Focusable(close,2,20);
        Button refresh=KitButton.Create(created.Panel,"refresh",ThingPanel.Ui("refresh"),()=>{if(!ThingPanelJobs.Busy)Refresh();},new Vector2(20,-525),new Vector2(250,40));
        ThingPanel.Tip(refresh.gameObject,"refresh");created.Window.Focusable(refresh,0,21);
        // Pages hold ThingUiPage.PageSize rows; previous stops at 0 and next at the last page.
        Button previous=KitButton.Create(created.Panel,"previous",ThingPanel.Ui("previous"),()=>{if(ThingPanelJobs.Busy||offset==0)return;offset=Math.Max(0,offset-ThingUiPage.PageSize);Refresh();},new Vector2(285,-525),new Vector2(250,40));
        ThingPanel.Tip(previous.gameObject,"previous");created.Window.Focusable(previous,1,21);
        // Next moves only while another page exists: from offset P with page size P and Total 2P,
        // P+P reaches Total and nothing happens.
        Button next=KitButton.Create(created.Panel,"next",ThingPanel.Ui("next"),()=>{if(ThingPanelJobs.Busy||page is null||offset+ThingUiPage.PageSize>=page.Total)return;offset+=ThingUiPage.PageSize;Refresh();},new Vector2(550,-525),new Vector2(250,40));
        ThingPanel.Tip(next.gameObject,"next");created.Window.Focusable(next,2,21);
        Refresh();
    }
    static void Refresh()
    {
        // Captures the dialog, file and offset now; the reply is ignored if any of them changed
        // before it arrived.
        if(dialog is null)return;
        KitAlmanacDialog owner=dialog;
        string expectedFile=file;
        int expectedOffset=offset;
        string[] args=file.Length==0?["config","list",offset.ToString(Inv)]:["config","entries",file,offset.ToString(Inv)];
        ThingPanelJobs.Start(args,lines=>
        {
            if(dialog!=owner||file!=expectedFile||offset!=expectedOffset)return;
            ThingUiPage document;
            // The reply must decode, name the page kind that matches the current view and echo the
            // same offset; otherwise its raw lines are shown as the status.
            if(!ThingUiPage.TryDecode(lines,out document)||document.Page!=(file.Length==0?"config_files":"config_entries")||document.Offset!=offset){Message(string.Join("\n",lines));return;}
            // New rows clear the selection so Inspect cannot act on a row from the old page.
            page=document;selected="";Render();
            // At offset 20 with 5 rows and Total 25 this shows 21, 25, 25; an empty page shows
            // offset for both bounds.
            Message(ThingText.Format("ui_page",offset+(document.Rows.Count==0?0:1),offset+document.Rows.Count,document.Total));
        },"cyribex.thing.admin_command");
    }
    static void Render()
    {
        if(list is null||dialog is null||page is null)return;
        KitAlmanacDialog owner=dialog;
        // Each page row becomes a 72-high virtual row; the first callback builds its content and
        // the second removes its selectables from focus when the row is released.
        IReadOnlyList<KitVirtualRow> rows=page.Rows.Select((row,at)=>new KitVirtualRow(row.Id,72f,rect=>
        {
            // Clears children left from a previous build of this rect before adding the new
            // button.
            foreach(Transform old in rect)KitUnity.Retire(old.gameObject);
            Button button=KitButton.Create(rect,"Select",(selected==row.Id?"> ":"")+row.Caption+"\n"+row.Detail,
                ()=>{selected=row.Id;Render();},new Vector2(0,-2),new Vector2(780,68));
            TMP_Text? text=button.GetComponentInChildren<TMP_Text>(true);
            if(text!=null){text.richText=false;text.textWrappingMode=TextWrappingModes.Normal;}
            owner.Window.Focusable(button,0,at+1);
        },rect=>{foreach(Selectable selectable in rect.GetComponentsInChildren<Selectable>(true))owner.Window.Unfocusable(selectable);})).ToArray();
        // The pre-increment gives each SetRows call a newer revision than the last.
        list.SetRows(rows,++revision);
    }
    static void Inspect()
    {
        ThingUiRow? row=page?.Rows.FirstOrDefault(r=>r.Id==selected);
        // Without a page or a matching selected row, the status asks the user to select one.
        if(dialog is null||row is null){Message(ThingPanel.Ui("config_select"));return;}
        // In the file list, YAML rows open the YAML viewer instead of listing entries.
        if(file.Length==0&&row.Kind=="yaml"){ThingPanelYaml.Open(dialog,row.Id,row.Caption,Message);return;}
        // Any other file row becomes the current file, and its entries load from the first page.
        if(file.Length==0){file=row.Id;offset=0;selected="";Refresh();return;}
        KitAlmanacDialog owner=dialog;
        string expectedFile=file;
        string expectedEntry=row.Id;
        ThingPanelJobs.Start(["config","get",file,row.Id],lines=>
        {
            if(dialog!=owner||file!=expectedFile)return;
            ConfigEntryDocument document;
            // The decoded entry must match both the requested file and entry, or the raw reply is
            // shown instead.
            if(!ConfigEntryDocument.TryDecode(lines,out document)||document.File!=expectedFile||document.Entry!=expectedEntry){Message(string.Join("\n",lines));return;}
            Edit(document,owner);
        },"cyribex.thing.admin_command");
    }
    /// <summary>
    /// Returns null when the value may be sent, or an error text otherwise. Values over 4096 UTF-8
    /// bytes are rejected before parsing. Values that need a mod converter pass, since they cannot
    /// be parsed here, and so does "0" for a flags enum, which the choice editor sends when no flag
    /// is chosen.
    /// </summary>
    static string? Validate(ConfigEntryDocument document,string value)
    {
        if(System.Text.Encoding.UTF8.GetByteCount(value)>4096)return ThingPanel.Ui("invalid");
        ParseResult candidate=ValueCodec.Parse(document.Shape,value);
        return candidate.Ok||candidate.NeedsModConverter||(document.Shape.Kind==SettingKind.Enum&&document.Shape.IsFlags&&value=="0")?null:candidate.Error;
    }
    static void Save(ConfigEntryDocument document,string value)
    {
        if(dialog is null||!ThingPanel.CanConfigure||ThingPanelJobs.Busy||!document.Editable)return;
        string? error=Validate(document,value);if(error!=null){Message(error);return;}
        // The value is packed with ConfigWire after the file, entry and version.
        Commit(document,new[]{"set",document.File,document.Entry,document.Version}.Concat(ConfigWire.PackValue(value)).ToArray());
    }
    internal static void SaveList(ConfigEntryDocument document,IReadOnlyList<string> values)
    {
        // Any exception while packing or committing shows the invalid message instead.
        try{Commit(document,new[]{"config","list-set",document.File,document.Entry,document.Version}
            .Concat(ConfigListDocument.PackValues(values)).ToArray());}
        catch{Message(ThingPanel.Ui("invalid"));}
    }
    static void Commit(ConfigEntryDocument document,string[] args)
    {
        // The guards are repeated here because SaveList reaches Commit without Save's checks.
        if(dialog is null||!ThingPanel.CanConfigure||ThingPanelJobs.Busy||!document.Editable)return;
        KitAlmanacDialog owner=dialog;
        // Confirmation shows section.key and a warning; the send happens only if the same dialog
        // is still open when confirmed.
        ThingPanelForms.Confirm(owner.Window,document.Section+"."+document.Key+"\n"+ThingPanel.Ui("config_write_warning"),()=>
        {
            if(dialog!=owner)return;
            ThingPanelJobs.Start(args,
                lines=>{if(dialog!=owner)return;string saved;string echo;Message((ConfigWire.TryWriteEcho(lines,out saved,out echo)?ThingText.Text("config_saved")+"\n"+echo:string.Join("\n",lines))+
                    (document.Attributes.RequiresRestart?"\n"+ThingPanel.Ui("config_restart"):""));},"cyribex.thing.admin_command");
        });
    }
    static void Edit(ConfigEntryDocument d,KitAlmanacDialog owner)
    {
        // The order of checks below decides the editor: read-only, toggle, fixed choices, key
        // capture, color, number, vector, separated string, typed list, then raw text.
        string title=d.Section+"."+d.Key;Message(d.Description+(d.Attributes.RequiresRestart?"\n"+ThingPanel.Ui("config_restart"):""));
        // Read-only entries open the text editor in read-only mode with current, effective,
        // description and reason, and a validator that accepts everything.
        if(!d.Editable){KitAlmanacTextEditor.Open(owner.Window,title,d.Current+"\n\n"+d.Effective+"\n\n"+d.Description+"\n\n"+d.Reason,_=>null,_=>{},true);return;}
        EditorChoice selection=EditorSelector.Fallback(d.Shape,d.Attributes,d.Current);
        ColorValue existing=default;
        // The toggle saves as soon as it changes, closing its window first.
        if(selection.Kind==EditorKind.Toggle){var window=KitAlmanacDialog.Create(owner.Window,title,new Vector2(500,220));if(window is null)return;var toggle=KitToggle.Create(window.Panel,"Value",bool.TryParse(d.Current,out bool value)&&value,on=>{window.Dispose();Save(d,on?"true":"false");},new Vector2(20,-65),new Vector2(460,40),ThingPanel.Ui("on"),ThingPanel.Ui("off"));
            toggle.Tooltip(title,d.Description+(d.Attributes.RequiresRestart?"\n"+ThingPanel.Ui("config_restart"):""));window.Window.Focusable(toggle.Button,0,0);window.Own(toggle.Dispose);
            Close(window,150);return;}
        // Multiple selection is used only for a flags enum without an acceptable list; its current
        // value is split on commas and trimmed, and choices are joined with ", ".
        if(d.Shape.AcceptableList!=null||d.Shape.Kind==SettingKind.Enum){IReadOnlyList<string> choices=d.Shape.AcceptableList??d.Shape.EnumNames;bool flags=d.Shape.IsFlags&&d.Shape.AcceptableList==null;
            KitAlmanacChoice.Open(owner.Window,title,choices,flags?d.Current.Split(',').Select(s=>s.Trim()).ToArray():new[]{d.Current},flags,values=>
            {if(values.Count>0)Save(d,flags?string.Join(", ",values):values[0]);else if(flags)Save(d,"0");else Message(ThingPanel.Ui("config_choose_value"));});return;}
        // Shortcut capture saves the TOML form of a KeyboardShortcut; key capture saves only the
        // main key's name.
        if(selection.Kind==EditorKind.KeyCapture||selection.Kind==EditorKind.ShortcutCapture){KitAlmanacKeyCapture.Open(owner.Window,title,selection.Kind==EditorKind.ShortcutCapture,
            chord=>Save(d,selection.Kind==EditorKind.ShortcutCapture?TomlTypeConverter.ConvertToString(chord,typeof(KeyboardShortcut)):chord.MainKey.ToString()));return;}
        // If the current color does not parse, no later kind matches and the raw text editor
        // opens.
        if(selection.Kind==EditorKind.ColorPicker&&ColorValue.TryParse(d.Current,out existing)){KitAlmanacColor.Open(owner.Window,title,new Color32(existing.R,existing.G,existing.B,existing.A),
            value=>Save(d,TomlTypeConverter.ConvertToString(value,typeof(Color))));return;}
        if(selection.Kind==EditorKind.Slider||selection.Kind==EditorKind.Spinner){Number(d,owner,title);return;}
        if(selection.Kind==EditorKind.VectorRow){Vector(d,owner,title);return;}
        if(selection.Kind==EditorKind.ListEditor&&d.Shape.Kind==SettingKind.String&&d.Attributes.ListSeparator!=null)
        {string separator=d.Attributes.ListSeparator;string[] values=((string)TomlTypeConverter.ConvertToValue(d.Current,typeof(string))!).Split(new[]{separator},StringSplitOptions.None);
            KitAlmanacList.Open(owner.Window,title,values,_=>"",next=>Save(d,TomlTypeConverter.ConvertToString(string.Join(separator,next),typeof(string))));return;}
        // A typed list entry uses the list editor, which can fall back to the raw text editor.
        if(selection.Kind==EditorKind.ListEditor&&d.Shape.Kind==SettingKind.List){ThingPanelLists.Open(d,owner,Message,()=>Raw(d,owner));return;}
        Raw(d,owner);
    }
    static void Raw(ConfigEntryDocument d,KitAlmanacDialog owner)
    {
        // String entries are edited in decoded form and re-encoded for validation and saving, so
        // the user never types TOML quoting.
        string title=d.Section+"."+d.Key;bool decoded=d.Shape.Kind==SettingKind.String;
        string initial=decoded?(string)TomlTypeConverter.ConvertToValue(d.Current,typeof(string))!:d.Current;
        string Encode(string value)=>decoded?TomlTypeConverter.ConvertToString(value,typeof(string)):value;
        KitAlmanacTextEditor.Open(owner.Window,title,initial,value=>Validate(d,Encode(value)),value=>Save(d,Encode(value)));
    }
    static void Vector(ConfigEntryDocument d,KitAlmanacDialog owner,string title)
    {
        ParseResult parsed=ValueCodec.Parse(d.Shape,d.Current);
        // Only values that parse to a float array open the vector editor.
        if(!parsed.Ok||parsed.Value is not float[] initial){Message(ThingPanel.Ui("invalid"));return;}
        KitAlmanacDialog? window=KitAlmanacDialog.Create(owner.Window,title,new Vector2(620,290));if(window is null)return;
        // Components are labelled from "xyzw", one field per array element.
        var fields=new List<KitTextField>();const string axes="xyzw";
        for(int i=0;i<initial.Length;i++)
        {
            KitAlmanacDialog.Label(window.Panel,"Axis"+i,axes[i].ToString().ToUpperInvariant(),new Vector2(20+i*145,-65),new Vector2(130,25),16);
            KitTextField field=KitTextField.Create(window.Panel,"Value"+i,KitFieldMode.SignedDecimal,new Vector2(20+i*145,-100),new Vector2(130,40));
            // The "R" format keeps each float's text round-trippable.
            field.Text=initial[i].ToString("R",Inv);fields.Add(field);window.Own(field.Destroy);window.Window.Focusable(field.Input,i,0);
            KitTooltip.Set(field.Input.gameObject,title+" / "+axes[i].ToString().ToUpperInvariant(),d.Description);
        }
        // Reports typing while any component field has focus.
        window.TypingField=()=>fields.Any(f=>f.Focused);
        Button apply=KitButton.Create(window.Panel,"Apply",ThingPanel.Ui("apply"),()=>
        {
            // Builds an object such as {"x":1,"y":2} from the field texts; an invalid result
            // leaves the window open with no message.
            string value="{"+string.Join(",",fields.Select((f,i)=>"\""+axes[i]+"\":"+f.Text))+"}";
            if(Validate(d,value)!=null)return;window.Dispose();Save(d,value);
        },new Vector2(20,-190),new Vector2(580,36));
        window.Window.Focusable(apply,0,1);Close(window,240);
    }
    /// <summary>
    /// Numbers, ranged or not, are typed into one field; the range, if any, shows in the tooltip and
    /// the server clamps to it.
    /// </summary>
    static void Number(ConfigEntryDocument d,KitAlmanacDialog owner,string title)
    {
        KitAlmanacDialog? window=KitAlmanacDialog.Create(owner.Window,title,new Vector2(500,250));if(window is null)return;
        KitTextField field=KitTextField.Create(window.Panel,"Value",KitFieldMode.SignedDecimal,new Vector2(20,-65),new Vector2(460,40));
        field.Text=d.Current;window.Own(field.Destroy);window.Window.Focusable(field.Input,0,0);
        // The range, when present, is shown as "min - max" under the description.
        KitTooltip.Set(field.Input.gameObject,title,d.Description+(d.Shape.HasRange?"\n"+d.Shape.RangeMin.ToString(Inv)+" - "+d.Shape.RangeMax.ToString(Inv):""));
        window.TypingField=()=>field.Focused;
        Button apply=KitButton.Create(window.Panel,"Apply",ThingPanel.Ui("apply"),()=>
        {
            // On invalid input the window stays open and the reason shows in the status line.
            string value=field.Text.Trim();string? error=Validate(d,value);if(error!=null){Message(error);return;}
            window.Dispose();Save(d,value);
        },new Vector2(20,-120),new Vector2(460,36));
        window.Window.Focusable(apply,0,1);Close(window,170);
    }
    /// <summary>
    /// Adds a full-width close button at the given depth below the dialog's top.
    /// </summary>
    static void Close(KitAlmanacDialog window,float y)
    {
        Button close=KitButton.Create(window.Panel,"Close",ThingPanel.Ui("close"),window.Dispose,new Vector2(20,-y),new Vector2(window.Panel.rect.width-40,32));
        window.Window.Focusable(close,0,5);
    }
    /// <summary>
    /// Does nothing once the dialog is released and status is null.
    /// </summary>
    static void Message(string text){if(status!=null)status.text=text;}
    /// <summary>
    /// Clears all shared state and the YAML viewer's state; the browser dialog itself is not
    /// disposed here.
    /// </summary>
    static void Release(){ThingPanelYaml.Reset();list?.Dispose();list=null;dialog=null;page=null;status=null;selected=file="";}
    /// <summary>
    /// dialog is cleared before Dispose, so the Own callback sees a different dialog and skips, and
    /// Release then runs exactly once here.
    /// </summary>
    internal static void Reset(){KitAlmanacDialog? current=dialog;dialog=null;current?.Dispose();Release();}
}
