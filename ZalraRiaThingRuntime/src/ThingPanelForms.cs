using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Thing.Config;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Thing.Runtime;

internal static class ThingPanelForms
{
    /// <summary>
    /// Opens a form over the admin window with one text field per caption. Apply hands the typed
    /// values to build: a throw means invalid input and keeps the form open, an empty result means
    /// build did the work itself, and anything else is sent, after a confirmation when confirm is
    /// set.
    /// </summary>
    internal static void Open(string title, string detail, string[] captions, string[] defaults, Func<string[], string[]> build, bool confirm)
    {
        var owner = ThingPanel.Window;
        if (owner == null) return;
        var dialog = KitAlmanacDialog.Create(owner, title, new Vector2(620f, 230f + (detail.Length > 0 ? 55f : 0f) + captions.Length * 75f));
        if (dialog == null) return;
        var y = 65f;
        if (detail.Length > 0)
        {
            KitAlmanacDialog.Label(dialog.Panel, "Detail", detail, new Vector2(20f, -y), new Vector2(580f, 50f), 16f).richText = false;
            y += 55f;
        }
        var fields = new List<KitTextField>();
        for (var at = 0; at < captions.Length; at++)
        {
            KitAlmanacDialog.Label(dialog.Panel, "Caption" + at, captions[at], new Vector2(20f, -y), new Vector2(580f, 25f), 16f);
            var field = KitTextField.Create(dialog.Panel, "Value" + at, KitFieldMode.Text, new Vector2(20f, -y - 28f), new Vector2(580f, 40f));
            field.Text = at < defaults.Length ? defaults[at] : "";
            KitTooltip.Set(field.Input.gameObject, captions[at], FieldHelp(captions[at], title, detail));
            dialog.Window.Focusable(field.Input, 0, at);
            dialog.Own(field.Destroy);
            fields.Add(field);
            y += 75f;
        }
        dialog.TypingField = () => fields.Any(f => f.Focused);
        var status = KitAlmanacDialog.Label(dialog.Panel, "Status", "", new Vector2(20f, -y), new Vector2(580f, 30f), 14f);
        status.richText = false;
        y += 40f;
        var apply = KitButton.Create(dialog.Panel, "Apply", ThingPanel.Ui("apply"), () =>
        {
            var values = fields.Select(f => f.Text).ToArray();
            string[] args;
            try { args = build(values); }
            catch { status.text = ThingPanel.Ui("invalid"); return; }
            // A request waits for the running one instead of being dropped; the form stays open.
            if (args.Length > 0 && ThingPanelJobs.Busy) { status.text = ThingPanel.Ui("pending"); return; }
            dialog.Dispose();
            if (args.Length == 0) return;
            if (!confirm) { ThingPanel.Send(args); return; }
            var summary = title + (detail.Length > 0 ? "\n" + detail : "") + string.Concat(captions.Select((caption, at) => "\n" + caption + ": " + values[at]));
            Confirm(ThingPanel.Window, summary, () => ThingPanel.Send(args));
        }, new Vector2(20f, -y), new Vector2(285f, 40f));
        KitTooltip.Set(apply.gameObject, ThingPanel.Ui("apply"), ThingPanel.Ui("apply_hint"));
        var cancel = KitButton.Create(dialog.Panel, "Cancel", ThingPanel.Ui("cancel"), dialog.Dispose, new Vector2(315f, -y), new Vector2(285f, 40f));
        KitTooltip.Set(cancel.gameObject, ThingPanel.Ui("cancel"), ThingPanel.Ui("cancel_hint"));
        dialog.Window.Focusable(apply, 0, captions.Length);
        dialog.Window.Focusable(cancel, 1, captions.Length);
    }

    /// <summary>
    /// Asks before an action. Exactly one of yes and no runs: yes on Confirm, no on Cancel or when
    /// the dialog goes away unanswered, so a preview or armed token is always released. A skippable
    /// confirmation runs yes at once when the player turned "Confirm Destructive Actions" off.
    /// </summary>
    internal static void Confirm(KitWindow? owner, string text, Action yes, Action? no = null, bool skippable = true)
    {
        if (skippable && Plugin.Settings?.Get(ThingSettings.General.ConfirmDestructive) == false) { yes(); return; }
        var dialog = owner == null ? null : KitAlmanacDialog.Create(owner, ThingPanel.Ui("confirm"), new Vector2(560f, 300f));
        if (dialog == null) { no?.Invoke(); return; }
        var answered = false;
        dialog.Own(() => { if (answered) return; answered = true; no?.Invoke(); });
        KitAlmanacDialog.Label(dialog.Panel, "Text", text, new Vector2(20f, -65f), new Vector2(520f, 150f), 16f).richText = false;
        // The dialog closes before yes runs, so yes may open the next confirmation.
        var accept = KitButton.Create(dialog.Panel, "Confirm", ThingPanel.Ui("confirm"), () => { if (answered) return; answered = true; dialog.Dispose(); yes(); }, new Vector2(20f, -230f), new Vector2(250f, 40f));
        var cancel = KitButton.Create(dialog.Panel, "Cancel", ThingPanel.Ui("cancel"), dialog.Dispose, new Vector2(290f, -230f), new Vector2(250f, 40f));
        KitTooltip.Set(cancel.gameObject, ThingPanel.Ui("cancel"), ThingPanel.Ui("cancel_hint"));
        dialog.Window.Focusable(accept, 0, 0);
        dialog.Window.Focusable(cancel, 1, 0);
    }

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
