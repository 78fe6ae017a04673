/*
 * Reads a remote configuration file in chunks, opens it in a text editor, and writes the edited
 * text back in chunks. A single Edit object in active holds the transfer state, and each request
 * and reply checks Current. Replies are therefore dropped once the dialog closes, configure rights
 * are lost, the session generation changes or another Open replaces the edit. Reading runs
 * yaml-open, then yaml-read until Total bytes arrive, then yaml-cancel, then the editor. Writing
 * reopens the file and compares its version with the one read, then runs yaml-begin with the
 * length and hash, yaml-put per chunk and yaml-commit. A failure shows the reply and clears
 * active.
 */
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Thing.RemoteConfig;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Thing.Runtime;

internal static class ThingPanelYaml
{
    private sealed class Edit
    {
        internal KitAlmanacDialog Owner=null!;
        internal Action<string> Message=null!;
        internal string File=""; internal long Generation; internal string Caption=""; internal string Token=""; internal string Version=""; internal int Total;internal int At;
        internal readonly List<byte> Read=[];
        internal byte[] Proposed = [];
        internal bool Current=>active==this&&Owner.Panel!=null&&Owner.Window.IsOpen&&ThingPanel.CanConfigure&&Generation==CruciblePlugin.Session.Generation;
        internal bool Request(string[] args,Action<IReadOnlyList<string>> receive)
        {
            if(!Current)return false;
            // Only a yaml-commit request passes a third callback to Start; it reports that the
            // config state is unknown and drops the edit.
            return ThingPanelJobs.Start(args,lines=>{if(Current)receive(lines);},"cyribex.thing.admin_command",args.Length>1&&args[1]=="yaml-commit"?()=>{if(Current){Message(ThingText.Text("config_unknown"));active=null;}}:null);
        }
        internal void Failed(IReadOnlyList<string> lines){Message(string.Join("\n",lines));active=null;}

        internal void Open(bool writing)=>Request(["config","yaml-open",File],lines=>
        {
            if(!YamlTransfer.TryHeader(lines,out var token,out var version,out var total)){Failed(lines);return;}
            Token=token;
            if(writing)
            {
                // The file changed since it was read, so the handle is released and the write is
                // refused as stale.
                if(version!=Version){Cancel(()=>Failed([ThingText.Text("config_stale")]));return;}
                Request(["config","yaml-begin",Token,Proposed.Length.ToString(CultureInfo.InvariantCulture),Thing.RemoteConfig.FileVersion.Hash(Proposed)],ready=>
                {
                    if(ready.Count!=1||ready[0]!="THING_YAML_READY"){Failed(ready);return;}
                    At=0;Put();
                });
                return;
            }
            // For a read, the version and size are recorded and the buffer restarts from offset 0.
            Version=version;Total=total;At=0;Read.Clear();Get();
        });

        internal void Get()
        {
            // Once every byte has arrived, the read handle is released through yaml-cancel and the
            // editor opens afterwards.
            if(At==Total){Cancel(Editor);return;}
            var at=At;
            Request(["config","yaml-read",Token,at.ToString(CultureInfo.InvariantCulture)],lines=>
            {
                // Each chunk must be exactly min(ChunkBytes, Total - at) long. With Total 10000
                // and ChunkBytes 4096, reads at 0, 4096 and 8192 expect 4096, 4096 and 1808 bytes.
                if(!YamlTransfer.TryChunk(lines,Token,at,out var bytes)||bytes.Length!=Math.Min(YamlTransfer.ChunkBytes,Total-at)){Failed(lines);return;}
                Read.AddRange(bytes);At+=bytes.Length;Get();
            });
        }

        internal void Cancel(Action next)=>Request(["config","yaml-cancel",Token],lines=>
        {
            // The token is cleared before the reply is checked, because the handle is finished
            // either way.
            Token="";if(lines.Count!=1||lines[0]!="THING_YAML_CANCELED"){Failed(lines);return;}next();
        });

        internal void Editor()
        {
            string value;
            try{value=YamlTransfer.Text(Read.ToArray());}catch{Failed([ThingPanel.Ui("invalid")]);return;}
            Message(ThingPanel.Ui("config_yaml_hint"));
            KitAlmanacTextEditor.Open(Owner.Window,Caption,value,text=>
            {
                // The validator returns error text when encoding throws or the encoded size
                // exceeds MaxBytes; null accepts the text.
                try{return YamlTransfer.Bytes(text).Length>YamlTransfer.MaxBytes?ThingPanel.Ui("invalid"):null;}
                catch{return ThingPanel.Ui("invalid");}
            },text=>
            {
                if(!Current||ThingPanelJobs.Busy)return;
                Proposed=YamlTransfer.Bytes(text);
                // After confirmation the file is reopened to get a fresh token and to check the
                // version before any bytes are written.
                ThingPanelForms.Confirm(Owner.Window,Caption+"\n"+ThingPanel.Ui("config_write_warning"),()=>{if(Current)Open(true);},null,true);
            },false);
        }

        internal void Put()
        {
            if(At==Proposed.Length)
            {
                // Any commit reply is shown as the result and ends the edit.
                Request(["config","yaml-commit",Token],lines=>{Token="";Message(string.Join("\n",lines));active=null;});
                return;
            }
            var end=At+Math.Min(YamlTransfer.ChunkBytes,Proposed.Length-At);
            var args=new[]{"config","yaml-put",Token,At.ToString(CultureInfo.InvariantCulture)}.Concat(YamlTransfer.Pack(Proposed.Skip(At).Take(end-At).ToArray())).ToArray();
            Request(args,lines=>
            {
                // The server must acknowledge each chunk with "THING_YAML_RECEIVED", a tab and the
                // new end offset.
                if(lines.Count!=1||lines[0]!="THING_YAML_RECEIVED\t"+end.ToString(CultureInfo.InvariantCulture)){Failed(lines);return;}
                At=end;Put();
            });
        }
    }

    private static Edit? active;

    internal static void Open(KitAlmanacDialog owner,string file,string caption,Action<string> message)
    {
        // A new Edit replaces any active one, which makes the callbacks of the old one stale.
        active=new(){Owner=owner,File=file,Caption=caption,Message=message,Generation=CruciblePlugin.Session.Generation};
        active.Open(false);
    }

    /// <summary>
    /// Clearing active makes Current false, so every pending callback of the edit is ignored.
    /// </summary>
    internal static void Reset()=>active=null;
}
