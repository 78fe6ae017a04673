// Replacement for the Crucible kit's menu window (the list of product windows the kit's menu key opens), built from the kit's own window and buttons.
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public static class KitMenu
    {
        /// <summary>The kit's menu key.</summary>
        public const KeyCode Key = KeyCode.F1;

        static KitWindow? window;

        /// <summary>Each frame: the menu key opens the menu, or closes it when open.</summary>
        public static void Tick()
        {
            if (!CrucibleUiPlugin.Active || !Input.GetKeyDown(Key)) return;
            if (window != null && window.IsOpen) { Close(); return; }
            Close();
            var entries = CyribexMenu.Entries;
            window = KitWindow.Create("Crucible_Menu", new Vector2(400, 100 + 50 * entries.Count));
            if (window == null) return;
            KitAlmanacDialog.Label(window.Panel, "Title", "Menu", new Vector2(20, -14), new Vector2(360, 32), 22);
            for (int at = 0; at < entries.Count; at++)
            {
                MenuEntry entry = entries[at];
                var button = KitButton.Create(window.Panel, entry.Id, entry.Title, () => { Close(); entry.Open(); }, new Vector2(20, -60 - 50 * at), new Vector2(360, 40));
                window.Focusable(button, 0, at);
            }
            window.Open();
        }

        static void Close()
        {
            var current = window;
            window = null;
            current?.Close();
            current?.Destroy();
        }
    }
}
