using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Meadworks.Crucible;
using ZalraRia.Meadworks.Crucible.UI;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Thing.Runtime;

internal static class ThingPanelForms
{
    /// <summary>
    /// Hint lookup compares the caption against localized UI strings, so it works in any language
    /// but only for captions built from these same keys.
    /// </summary>
    private static string FieldHelp(string caption, string title, string target)
    {
        foreach (var key in new[] { "freeze", "top_left", "delve_dryrun", "clock", "reason", "minutes", "platform_id" })
            if (caption == ThingPanel.Ui(key))
                return ThingPanel.Ui(key + "_hint");
        if (caption == ThingPanel.Ui("duration") || caption == ThingPanel.Ui("mute_duration"))
            return ThingPanel.Ui("duration_hint");
        if (caption == ThingPanel.Ui("repeat_minutes"))
            return ThingPanel.Ui("announcement_hint");
        if (caption == ThingPanel.Ui("radius") && title == ThingPanel.Ui("terrain"))
            return ThingPanel.Ui("terrain_radius_hint");
        if (caption == ThingPanel.Ui("text") && target.Length == 0)
            return ThingPanel.Ui("message_hint");
        // Fallback when no hint key matches: title, caption and, if present, the target, each on
        // its own line.
        return title + "\n" + caption + (target.Length > 0 ? "\n" + target : "");
    }
}
