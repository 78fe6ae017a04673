using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using UnityEngine;

namespace ZalraRia.Thing.Runtime;

/// <summary>
/// Thing's display strings, read from embedded translation files through
/// Crucible's <see cref="CyribexTranslations"/>.
/// </summary>
public static class ThingText
{
    private static CyribexTranslations? catalog;

    public static ProductTranslations Translations { get; private set; } = null!;

    public static void Initialize(BepInPlugin metadata, ManualLogSource log)
    {
        var maps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var assembly = typeof(ThingText).Assembly;
        // A language without an embedded file is skipped, so the map holds only languages actually
        // shipped.
        foreach (var language in CyribexLanguages.Supported)
        {
            using var stream = assembly.GetManifestResourceStream("Thing.localization." + language + ".json");
            if (stream == null) continue;
            using var reader = new StreamReader(stream);
            // Add throws on a duplicate key, so a language listed twice in Supported, ignoring
            // case, would abort Initialize.
            maps.Add(language, reader.ReadToEnd());
        }

        Translations = new ProductTranslations("thing", maps);
        catalog = CyribexTranslations.Register(metadata, Translations, null, log);
    }

    /// <summary>Current-language text for <paramref name="key"/>; the key itself if unknown.</summary>
    public static string Text(string key) => catalog?.Text(key) ?? key;

    /// <summary>Current-language text with positional parameters filled in.</summary>
    public static string Format(string key, params object[] arguments) => catalog?.Format(key, arguments) ?? key;

    /// <summary>Per-frame update of the translation catalog.</summary>
    public static void Tick() => catalog?.Update();

    public static void Shutdown()
    {
        catalog?.Dispose();
        catalog = null;
        // The null-forgiving reset leaves Translations null until the next Initialize, despite its
        // non-nullable type.
        Translations = null!;
    }

    /// <summary>One line on the screen centre, or in the log where no UI is available.</summary>
    public static void Centre(string text, CyribexLog log)
    {
        // On a headless process, or before the message HUD exists, the text goes to the log
        // instead of the screen.
        if (CyribexHeadless.AllowsUi && MessageHud.instance != null)
        {
            var registration = Plugin.Source;
            // The kit's notice surface is used only while this registration is active and the UI
            // plugin is running; otherwise the game HUD shows it.
            if (registration is { IsActive: true } && CrucibleUiPlugin.Active)
            {
                KitNotices.Show(registration, new KitNotice(text, KitNoticeKind.Status, "", 0, null, true, false, true));
            }
            else
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            }
        }
        else
        {
            log.Info(text);
        }
    }
}
