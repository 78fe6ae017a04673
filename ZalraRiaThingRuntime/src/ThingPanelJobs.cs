/*
 * Runs admin requests one at a time and feeds their replies back into the panel. Start checks
 * whether the player may send the arguments and test-encodes them. It then records the session
 * generation and hands the arguments to the remote request client. Tick is polled to deliver the
 * finished result to the caller's callbacks, or to drop the job when the session changed or the
 * panel stopped keeping it. ThingPanelLists builds on this: it fetches a config list entry and
 * opens a list editor that validates each value and saves through ThingPanelConfig. ThingPanelMenu
 * keeps a menu registration alive only while the plugin is ready and allows UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Thing.ConfigEditing.Editors;
using ZalraRia.Thing.ConfigEditing.Values;
using ZalraRia.Thing.RemoteConfig;

namespace ZalraRia.Thing.Runtime;

/// <summary>
/// All state lives in a single slot, so at most one request is tracked; Busy stays true from a
/// successful Start until Tick finishes the job or Reset runs.
/// </summary>
internal static class ThingPanelJobs
{
    /// <summary>
    /// pending, cancel, receive and failed are set together by Start and cleared together by Tick
    /// or Reset; generation holds the session generation at Start, so Tick can drop a reply that
    /// belongs to an earlier session.
    /// </summary>
    private static Task<OperationResult<IReadOnlyList<string>>>? pending;
    private static CancellationTokenSource? cancel;
    private static Action<IReadOnlyList<string>>? receive;
    private static Action? failed;
    private static long generation;

    internal static bool Busy => pending != null;

    /// <summary>
    /// Order matters: the inventory operation and "grant self" are decided before admin rights are
    /// checked. For example, ["kick", "x"] from a player with CanPeople but without CanEditGrants
    /// falls through to the switch and is refused.
    /// </summary>
    private static bool Admitted(string[] args, string operationId)
    {
        if (args == null || args.Length == 0)
        {
            return false;
        }
        if (operationId == "cyribex.thing.inventory")
        {
            return ThingPanel.CanPeople;
        }
        if (args[0] == "grant" && args.Length == 2 && args[1] == "self")
        {
            return Plugin.Ready;
        }
        if (ThingPanel.CanAdmin)
        {
            return true;
        }
        if (ThingPanel.CanConfigure && (args[0] == "config" || args[0] == "set"))
        {
            return true;
        }
        if (!ThingPanel.CanPeople)
        {
            return false;
        }
        return args[0] switch
        {
            "ui-read" or "grant" or "bring" or "freeze" or "unfreeze" or "goto" => true,
            "tempban" or "unban" or "unmute" or "kick" or "warn" or "mute" or "ban" => ThingPanel.CanEditGrants,
            _ => false,
        };
    }

    /// <summary>
    /// Returns false and leaves the state untouched when a job is already running or the arguments
    /// are not admitted.
    /// </summary>
    internal static bool Start(string[] args, Action<IReadOnlyList<string>> callback, string operationId = "cyribex.thing.admin_command", Action? failure = null)
    {
        if (Busy || !Admitted(args, operationId))
        {
            return false;
        }
        try
        {
            // The encoded request is discarded; the call only proves the arguments can be encoded,
            // and a throw is reported as invalid input.
            ZalraRia.Thing.Commands.RemoteAdmin.EncodeRequest(args);
        }
        catch
        {
            ThingPanel.Message(ThingPanel.Ui("invalid"));
            return false;
        }
        // The fields are filled before InvokeAsync, so if that call throws synchronously, Reset
        // can clear exactly what was just set.
        cancel = new CancellationTokenSource();
        generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
        receive = callback;
        failed = failure;
        try
        {
            pending = ZalraRia.Cyribex.Crucible.Plugin.RequestClient!.InvokeAsync<IReadOnlyList<string>, IReadOnlyList<string>>(operationId, args, cancel.Token);
        }
        catch
        {
            Reset();
            ThingPanel.Message(ThingPanel.Ui("request_failed"));
            return false;
        }
        ThingPanel.Message(ThingPanel.Ui("pending"));
        return true;
    }

    /// <summary>
    /// Polled repeatedly; it does nothing until the job either must be dropped or has completed.
    /// </summary>
    internal static void Tick()
    {
        if (pending == null)
        {
            return;
        }
        // Losing readiness, a session change or the panel no longer keeping the job cancels the
        // request, and neither callback ever runs.
        if (!ZalraRia.Cyribex.Crucible.Plugin.IsReady || generation != ZalraRia.Cyribex.Crucible.Plugin.Session.Generation || !ThingPanel.KeepsJob)
        {
            Reset();
            return;
        }
        if (!pending.IsCompleted)
        {
            return;
        }
        // The slot is copied and cleared before any callback runs, so a callback sees Busy as
        // false and may Start the next request.
        var task = pending;
        var callback = receive;
        var fail = failed;
        pending = null;
        receive = null;
        failed = null;
        cancel?.Dispose();
        cancel = null;
        if (task.Status != TaskStatus.RanToCompletion)
        {
            // Reading Exception marks a faulted task as observed, so its error is not raised later
            // as an unobserved task exception; cancelled tasks land here too.
            _ = task.Exception;
            if (fail != null) fail();
            else ThingPanel.Message(ThingPanel.Ui("request_failed"));
            return;
        }
        var result = task.Result;
        // A completed call can still report an operation failure; without a failure callback, the
        // result code is turned into a text key and shown.
        if (result.State == OperationState.Succeeded)
        {
            if (callback != null) callback(result.Reply!);
        }
        else if (fail != null) fail();
        else ThingPanel.Message(ThingText.Format(ZalraRia.Thing.Commands.RemoteAdmin.TextKey(result.Code), result.Code));
    }

    /// <summary>
    /// Cancels the token and forgets both callbacks, so an abandoned reply is never delivered; the
    /// continuation only observes a later fault.
    /// </summary>
    internal static void Reset()
    {
        cancel?.Cancel();
        cancel?.Dispose();
        cancel = null;
        var task = pending;
        pending = null;
        receive = null;
        failed = null;
        if (task != null)
        {
            task.ContinueWith(
                static value => _ = value.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}

internal static class ThingPanelLists
{
    internal static void Open(ConfigEntryDocument entry, KitAlmanacDialog owner, Action<string> message, Action rawFallback)
    {
        // Live is checked again when the reply arrives and again when saving, because the dialog,
        // the configure right or the session may change while the request runs.
        var generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
        bool Live() => owner.Panel != null && owner.Window.IsOpen && ThingPanel.CanConfigure && generation == ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
        ThingPanelJobs.Start(
            ["config", "list-get", entry.File, entry.Entry],
            lines =>
            {
                if (!Live())
                {
                    return;
                }
                // A reply that cannot be decoded, or that names a different file or entry, is
                // shown as raw lines and the raw editor is opened instead.
                if (!ConfigListDocument.TryDecode(lines, out var list) || list.Element.File != entry.File || list.Element.Entry != entry.Entry)
                {
                    message(string.Join("\n", lines));
                    rawFallback();
                    return;
                }
                // A version mismatch means the entry changed since it was shown, so no list editor
                // opens.
                if (list.Element.Version != entry.Version || !list.Element.Editable)
                {
                    message(ThingText.Text("config_stale"));
                    return;
                }
                var shape = list.Element.Shape;
                // Returns an empty string when the value is acceptable, otherwise error text.
                // Values over the byte cap, parse errors and any exception count as invalid.
                // Values needing a mod converter are accepted, and so is "0" for a flags enum.
                string Validate(string value)
                {
                    try
                    {
                        if (YamlTransfer.Bytes(value).Length > ConfigListDocument.MaxValueBytes)
                        {
                            return ThingPanel.Ui("invalid");
                        }
                        var result = ValueCodec.Parse(shape, value);
                        return result.Ok || result.NeedsModConverter || (shape.Kind == SettingKind.Enum && shape.IsFlags && value == "0") ? "" : result.Error ?? ThingPanel.Ui("invalid");
                    }
                    catch
                    {
                        return ThingPanel.Ui("invalid");
                    }
                }
                KitAlmanacList.Open(owner.Window,
                              entry.Section + "." + entry.Key,
                              list.Values,
                              Validate,
                              values => { if (Live()) ThingPanelConfig.SaveList(entry, values); },
                              (window, parent, value, changed) =>
                              {
                                  // Updating the captured value makes the next picker or editor
                                  // start from the latest text, not the row's first value.
                                  void set(string text)
                                  {
                                      value = text;
                                      changed(text);
                                  }
                                  // Enum values get a choice dialog; a flags value such as "A, B"
                                  // is split on commas and trimmed into the preselected names A
                                  // and B.
                                  if (shape.Kind == SettingKind.Enum)
                                  {
                                      var select = KitForms.Button(parent, value);
                                      select.onClick.AddListener(() => KitAlmanacChoice.Open(
                                          window,
                                          shape.ShortTypeName,
                                          shape.EnumNames,
                                          shape.IsFlags
                                              ? value.Split(',').Select(v => v.Trim()).ToArray()
                                              : [value],
                                          shape.IsFlags,
                                          chosen =>
                                          {
                                              // An empty choice is ignored for a plain enum; for
                                              // flags it becomes "0", which Validate accepts.
                                              // Choosing A and B gives "A, B".
                                              if (chosen.Count == 0 && !shape.IsFlags)
                                              {
                                                  return;
                                              }
                                              var text = shape.IsFlags ? (chosen.Count == 0 ? "0" : string.Join(", ", chosen)) : chosen[0];
                                              set(text);
                                              var label = select.GetComponentInChildren<TMPro.TMP_Text>();
                                              if (label != null)
                                              {
                                                  label.richText = false;
                                                  label.text = text;
                                              }
                                          }));
                                      // The returned action retires the row's button object.
                                      return () =>
                                      {
                                      ZalraRia.Cyribex.Crucible.UI.KitUnity.Retire(select.gameObject);
                                      };
                                  }
                                  // Every other kind is edited as text and checked by the same
                                  // Validate.
                                  var edit = KitForms.Button(parent, value);
                                  edit.onClick.AddListener(() => KitAlmanacTextEditor.Open(window, shape.ShortTypeName, value, Validate, set, false));
                                  return () =>
                                  {
                                      ZalraRia.Cyribex.Crucible.UI.KitUnity.Retire(edit.gameObject);
                                  };
                              });
            });
    }
}

internal static class ThingPanelMenu
{
    internal const string Id = "thing";
    private static IDisposable? registration;
    /// <summary>
    /// Registers once while the plugin is ready and allows UI; otherwise the registration is
    /// disposed, so it is registered again when both conditions return.
    /// </summary>
    internal static void Tick() { if (!Plugin.Ready || !Plugin.AllowsUi) { Reset(); return; } if (registration == null) registration = ZalraRia.Cyribex.Crucible.CyribexMenu.Register(Id, "Thing", ThingPanel.Open, Listed, 100); }
    /// <summary>
    /// Passed to the menu registration as the check for whether the entry is listed, using the
    /// panel's CanOpen.
    /// </summary>
    internal static bool Listed() => ThingPanel.CanOpen;
    internal static void Reset() { registration?.Dispose(); registration = null; }
}
