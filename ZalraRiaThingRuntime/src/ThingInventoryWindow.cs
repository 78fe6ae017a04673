/*
 * Shows one player's inventory in a window, lists the item slots returned by a background "view"
 * job, and lets the user take or delete the selected slot after confirming. All state is static,
 * so only one window exists at a time: Open closes any earlier one first, and Close resets the
 * fields. Permission is checked again in Tick, in Act and inside the confirmation callbacks,
 * because it can change while a dialog is open. Deleting takes two steps. The first "delete" job
 * may answer with an armed token, which must later be sent back with a second confirmed delete or
 * be released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Thing.Admin;
using ZalraRia.Cyribex.Crucible.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Thing.Runtime
{
    internal static class ThingInventoryWindow
    {
        private static KitWindow window;
        private static KitVirtualList list;
        private static string playerId = "";
        private static string playerName = "";
        /// <summary>
        /// Each SetRows call gets the next value, including calls that clear the list.
        /// </summary>
        private static int revision;
        /// <summary>
        /// Token from a first-stage delete that is waiting for the second confirmation. An empty
        /// string means none is pending, and Close releases any token still held.
        /// </summary>
        private static string armed = "";
        /// <summary>
        /// Holds the selected slot's Text rather than an index. Act parses this string back into an
        /// ItemSlot.
        /// </summary>
        private static string selected = "";
        private static Button takeButton;
        private static Button deleteButton;
        private static ItemSlot[] slots = Array.Empty<ItemSlot>();
        /// <summary>
        /// True only when the last view reply was exactly the single line "empty". It lets Draw
        /// tell a truly empty inventory apart from a failed or rejected view.
        /// </summary>
        private static bool vacant = true;

        /// <summary>
        /// Closes the window once view permission is lost, and keeps the two mutating buttons'
        /// interactable state matched to the current permission.
        /// </summary>
        internal static void Tick()
        {
            if (window == null) return;
            if (!ThingPanel.CanViewInventory) { Close(); return; }
            if (takeButton != null) takeButton.interactable = ThingPanel.CanMutateInventory;
            if (deleteButton != null) deleteButton.interactable = ThingPanel.CanMutateInventory;
        }

        internal static void Open(string id, string name)
        {
            if (!ThingPanel.CanViewInventory || string.IsNullOrEmpty(id)) return;
            // Closing first releases any armed token and destroys the previous window before the
            // shared fields are overwritten.
            Close();
            playerId = id; playerName = name ?? id; armed = ""; selected = ""; slots = Array.Empty<ItemSlot>();
            window = KitWindow.Create("Thing_Inventory", new Vector2(720f, 560f), null, false, false);
            if (window == null) return;
            window.Closed += Close;
            var title = KitAlmanacDialog.Label(window.Panel, "Title", ThingPanel.Ui("inventory"), new Vector2(20f, -14f), new Vector2(680f, 32f), 22f);
            if (KitCanvas.Heading != null) title.font = KitCanvas.Heading;
            KitAlmanacDialog.Label(window.Panel, "Who", playerName, new Vector2(20f, -52f), new Vector2(680f, 28f), 16f).richText = false;
            list = KitVirtualList.Create(window.Panel, "Items", new Vector2(680f, 340f), parent =>
            {
                var row = new GameObject("Row", typeof(RectTransform));
                row.transform.SetParent(parent, false);
                return (RectTransform)row.transform;
            });
            if (list != null) KitAlmanacDialog.Place(list.Root, new Vector2(20f, -90f), new Vector2(680f, 340f));
            var take = KitButton.Create(window.Panel, "Take", ThingPanel.Ui("inventory_take"), () => Take(), new Vector2(20f, -450f), new Vector2(210f, 40f));
            var delete = KitButton.Create(window.Panel, "Delete", ThingPanel.Ui("inventory_delete"), () => Delete(), new Vector2(250f, -450f), new Vector2(210f, 40f));
            // Calling Tick here gives the new buttons their initial interactable state.
            takeButton = take; deleteButton = delete; Tick();
            var close = KitButton.Create(window.Panel, "Close", ThingPanel.Ui("close"), Close, new Vector2(480f, -450f), new Vector2(210f, 40f));
            KitTooltip.Set(take.gameObject, ThingPanel.Ui("inventory_take"), ThingPanel.Ui("help_inventory")); KitTooltip.Set(delete.gameObject, ThingPanel.Ui("inventory_delete"), ThingPanel.Ui("help_inventory")); KitTooltip.Set(close.gameObject, ThingPanel.Ui("close"), ThingPanel.Ui("help_close"));
            // The three buttons take focus row 0, columns 0 to 2. Item rows use column 0 from row
            // 1 downward.
            window.Focusable(take, 0, 0); window.Focusable(delete, 1, 0); window.Focusable(close, 2, 0); window.Open(); Reload();
        }

        internal static void Close()
        {
            // The token is released on the server only when CanPeople holds. Otherwise it is just
            // dropped locally.
            if (armed.Length > 0 && ThingPanel.CanPeople) ThingPanelJobs.Start(new[] { "release", armed }, _ => { }, "cyribex.thing.inventory");
            armed = ""; list?.Dispose(); list = null;
            // The Closed handler is removed before open.Close() so that closing the window does
            // not call Close again.
            var open = window; window = null; deleteButton = null; takeButton = null; slots = Array.Empty<ItemSlot>(); selected = "";
            if (open != null) { open.Closed -= Close; open.Close(); open.Destroy(); }
        }

        private static void Reload()
        {
            if (window == null) return;
            ThingPanelJobs.Start(new[] { "view", playerId }, lines =>
            {
                // The reply can arrive after the window has closed, so it is dropped in that case.
                if (window == null) return;
                vacant = lines.Count == 1 && lines[0] == "empty";
                // For a reply such as ["items", a, b], each later line is parsed. Lines that fail
                // to parse become a default ItemSlot and are removed by the Prefab check, and at
                // most 48 slots are kept.
                slots = lines.Count > 0 && lines[0] == "items"
                    ? lines.Skip(1).Select(line => { ItemSlot slot; return ItemSlot.TryParse(line, out slot) ? slot : new ItemSlot(); })
                        .Where(slot => !string.IsNullOrEmpty(slot.Prefab)).Take(48).ToArray()
                    : Array.Empty<ItemSlot>();
                // Any other first line becomes the message key "inventory_" plus that line. An
                // empty reply becomes "inventory_failed".
                if (!vacant && (lines.Count == 0 || lines[0] != "items")) ThingPanel.Message(ThingPanel.Ui("inventory_" + (lines.Count > 0 ? lines[0] : "failed")));
                Draw();
            }, "cyribex.thing.inventory", () => ThingPanel.Message(ThingPanel.Ui("inventory_failed")));
        }

        private static void Draw()
        {
            if (window == null || list == null) return;
            if (slots.Length == 0)
            {
                list.SetRows(Array.Empty<KitVirtualRow>(), ++revision);
                if (vacant) ThingPanel.Message(ThingPanel.Ui("inventory_empty"));
                return;
            }
            // The row key adds the index, so two slots with the same Text still get distinct keys.
            var rows = slots.Select((slot, at) => new KitVirtualRow(slot.Text + ":" + at, 56f, rect =>
            {
                // The row rect may be reused, so its old children are retired before the new
                // button is built.
                foreach (Transform child in rect) KitUnity.Retire(child.gameObject);
                // The marker is found by comparing Text, so identical slots all show it.
                var text = (selected == slot.Text ? "> " : "") + Label(slot);
                var button = KitButton.Create(rect, "Item", text, () => { selected = slot.Text; Draw(); }, new Vector2(0f, -2f), new Vector2(660f, 52f));
                var label = button.GetComponentInChildren<TMPro.TMP_Text>(true); if (label != null) label.richText = false;
                window.Focusable(button, 0, at + 1);
            })).ToArray();
            list.SetRows(rows, ++revision);
        }

        private static void Take() => Act(false);
        private static void Delete() => Act(true);

        private static void Act(bool delete)
        {
            ItemSlot slot;
            // Requests are ignored while any job is running.
            if (window == null || ThingPanelJobs.Busy || !ThingPanel.CanMutateInventory) return;
            if (!ItemSlot.TryParse(selected, out slot)) { ThingPanel.Message(ThingPanel.Ui("select_item")); return; }
            var body = ThingText.Format(delete ? "ui_inventory_delete_body" : "ui_inventory_take_body", Label(slot), slot.Stack.ToString());
            ThingPanelForms.Confirm(window, body, () =>
            {
                if (!ThingPanel.CanMutateInventory) return;
                if (!delete) { Send(new[] { "take", playerId, slot.Text }); return; }
                // Captures the window that made this request, so the reply can detect a close or
                // reopen that happened meanwhile.
                var owner = window;
                ThingPanelJobs.Start(new[] { "delete", playerId, slot.Text }, lines =>
                {
                    // A token armed for a window that was closed or reopened meanwhile is released
                    // at once, with no prompt.
                    if (lines.Count == 2 && lines[0] == "armed" && window != owner) { ThingPanelJobs.Start(new[] { "release", lines[1] }, _ => { }, "cyribex.thing.inventory"); return; }
                    if (lines.Count == 2 && lines[0] == "armed")
                    {
                        armed = lines[1];
                        ThingPanelForms.Confirm(window, ThingText.Format("ui_inventory_delete_again", Label(slot), slot.Stack.ToString()), () =>
                        {
                            // The token is cleared before sending, so a later Close does not
                            // release a token this delete has already used.
                            var token = armed; armed = ""; Send(new[] { "delete", playerId, slot.Text, token });
                        }, () => { var stale = armed; armed = ""; ThingPanelJobs.Start(new[] { "release", stale }, _ => { }, "cyribex.thing.inventory"); }, false);
                        return;
                    }
                    Note(lines);
                }, "cyribex.thing.inventory", () => ThingPanel.Message(ThingPanel.Ui("inventory_failed")));
            }, null, false);
        }

        private static void Send(string[] args)
        {
            if (!ThingPanel.CanMutateInventory) return;
            ThingPanelJobs.Start(args, Note, "cyribex.thing.inventory", () => ThingPanel.Message(ThingPanel.Ui("inventory_failed")));
        }

        private static void Note(IReadOnlyList<string> lines)
        {
            // An empty reply counts as "failed".
            string result = lines.Count > 0 ? lines[0] : "failed";
            // Only outcomes that change the inventory trigger a reload; it runs first, so its
            // pending note does not cover the result.
            if (result == "stored" || result == "dropped" || result == "deleted" || result == "missing") Reload();
            // An "armed" reply here, such as from a Send, is shown as the busy message rather than
            // a prompt.
            ThingPanel.Message(ThingPanel.Ui(result == "armed" ? "inventory_busy" : "inventory_" + result));
        }

        /// <summary>
        /// Falls back to the prefab name when no ObjectDB entry or shared data exists, and also
        /// when localization throws. A slot with Stack 3 ends with " x3".
        /// </summary>
        private static string Label(ItemSlot slot)
        {
            string name = slot.Prefab;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(slot.Prefab) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared != null) name = drop.m_itemData.m_shared.m_name;
            try { if (global::Localization.instance != null) name = global::Localization.instance.Localize(name); } catch { name = slot.Prefab; }
            return name + " x" + slot.Stack;
        }
    }
}
