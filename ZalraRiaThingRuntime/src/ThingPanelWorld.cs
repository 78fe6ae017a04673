/*
 * Opens admin forms for terrain radius and pickup radius, and starts the drop command, relaying
 * command replies to the panel. Terrain and drop replies arrive through UiReply events, and each
 * handler is subscribed once, guarded by the terrain and drops flags. A preview reply opens a
 * confirm dialog whose answer sends confirm or cancel. The preview flags mark an unanswered
 * confirm, so Reset can cancel it when it unsubscribes.
 */
using ZalraRia.Cyribex.Crucible.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ZalraRia.Thing.Runtime;

internal static class ThingPanelWorld
{
    static bool terrain,drops,terrainPreview,dropsPreview;

    internal static void Terrain()
    {
        if (ThingPanel.Window==null)return;
        ThingPanelForms.Open(ThingPanel.Ui("terrain"),"",[ThingPanel.Ui("radius")],["5"],v=>
        {
            // A radius that does not parse or falls outside 1 to 50 throws, and no terrain command
            // runs.
            if(!int.TryParse(v[0],out var radius)||radius<1||radius>50)throw new ArgumentException();
            // The reply handler is subscribed before the command runs so that the preview reply is
            // caught.
            ObserveTerrain();
            ThingTerrainCommands.Run(["terrain", radius.ToString()],true);return[];
        },false);
    }

    internal static void Pickup()
    {
        if (ThingPanel.Window==null)return;
        var current=ThingPickup.Wanted;
        // The field is prefilled with the wanted radius to at most two decimals (2.5 gives "2.5"),
        // or with "reset" when none is set.
        ThingPanelForms.Open(ThingPanel.Ui("pickup_radius"),ThingPanel.Ui("pickup_radius_hint"),[ThingPanel.Ui("radius")],[current.HasValue?current.Value.ToString("0.##",CultureInfo.InvariantCulture):"reset"],v=>
        {
            if(!Thing.WorldAdmin.PickupRadius.TryParse(v[0],out _))throw new ArgumentException();
            ThingPanel.Message(ThingPickup.Apply(v[0]));return[];
        },false);
    }

    static void ObserveTerrain()
    {
        if(terrain)return;
        terrain=true;
        ThingTerrainCommands.UiReply+=TerrainReply;
    }

    static void TerrainReply(IReadOnlyList<string> reply)
    {
        if(!terrain||!ThingPanel.CanAdmin||ThingPanel.Window==null)return;
        // Only a 7-field reply tagged THING_TERRAIN_PREVIEW is a preview, and field 6 holds the
        // text shown; any other reply is shown as joined lines.
        if(reply.Count==7&&reply[0]=="THING_TERRAIN_PREVIEW")
        {
            terrainPreview=true;ThingPanel.Message(reply[6]);
            ThingPanelForms.Confirm(ThingPanel.Window,reply[6],()=>{terrainPreview=false;ThingTerrainCommands.Run(["terrain", "confirm"],true);},()=>{terrainPreview=false;ThingTerrainCommands.Run(["terrain", "cancel"],true);},false);
        }
        else ThingPanel.Message(string.Join("\n",reply));
    }

    internal static void Drops()
    {
        if(!ThingPanel.CanAdmin||ThingPanel.Window==null)return;
        if(!drops){drops=true;ThingDropCommands.UiReply+=DropReply;}
        ThingDropCommands.Run(["drops"],true);
    }

    static void DropReply(IReadOnlyList<string> reply)
    {
        if(!drops||!ThingPanel.CanAdmin||ThingPanel.Window==null)return;
        // Same pattern as terrain: a 3-field THING_DROPS_CONFIRM reply carries its prompt in field
        // 2.
        if(reply.Count==3&&reply[0]=="THING_DROPS_CONFIRM")
        {
            dropsPreview=true;ThingPanel.Message(reply[2]);
            ThingPanelForms.Confirm(ThingPanel.Window,reply[2],()=>{dropsPreview=false;ThingDropCommands.Run(["drops", "confirm"],true);},()=>{dropsPreview=false;ThingDropCommands.Run(["drops", "cancel"],true);},false);
        }
        else ThingPanel.Message(string.Join("\n",reply));
    }

    internal static void Reset()
    {
        // Unsubscribes, cancels a preview still waiting for an answer, then releases the pending
        // UI state; the drops block below does the same for drops.
        if(terrain){ThingTerrainCommands.UiReply-=TerrainReply;if(terrainPreview)ThingTerrainCommands.Run(["terrain", "cancel"],false);ThingTerrainCommands.ReleaseUiPending();}
        if(drops){ThingDropCommands.UiReply-=DropReply;if(dropsPreview)ThingDropCommands.Run(["drops", "cancel"],false);ThingDropCommands.ReleaseUiPending();}
        drops=terrain=terrainPreview=dropsPreview=false;
    }
}
