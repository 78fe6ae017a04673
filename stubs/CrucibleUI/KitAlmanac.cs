// Replacement for the Crucible kit's dialogs (ZalraRia.Cyribex.Crucible.UI.KitAlmanac*: dialog, text editor, choice, list, key capture, colour), built from Unity stand-in objects that keep their callbacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>A dialog over a window: its own small window inside the owner's panel, with a title.</summary>
    public sealed class KitAlmanacDialog
    {
        static readonly List<KitAlmanacDialog> open = new();
        readonly List<Action> owned = new();
        bool disposed;

        KitAlmanacDialog(KitWindow window) => Window = window;

        /// <summary>The topmost open dialog, or null.</summary>
        public static KitAlmanacDialog? Active => open.Count == 0 ? null : open[open.Count - 1];

        public KitWindow Window { get; }
        public RectTransform? Panel => Window.Root ? Window.Panel : null;

        /// <summary>Tells the kit whether one of the dialog's fields is being typed in.</summary>
        public Func<bool>? TypingField { get; set; }

        public static KitAlmanacDialog? Create(KitWindow? owner, string title, Vector2 size)
        {
            if (owner == null || !owner.Root) return null;
            KitWindow? window = KitWindow.Create(title, size, owner.Panel);
            if (window == null) return null;
            var dialog = new KitAlmanacDialog(window);
            window.Gone += dialog.Dispose;
            Label(window.Panel, "Title", title, new Vector2(20, -16), new Vector2(size.x - 40, 35), 22);
            open.Add(dialog);
            window.Open();
            return dialog;
        }

        /// <summary>Runs the action when the dialog goes away.</summary>
        public void Own(Action release) => owned.Add(release);

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            open.Remove(this);
            foreach (Action release in owned) release();
            Window.Close();
            Window.Destroy();
        }

        /// <summary>A text label placed at a top-left position within the parent.</summary>
        public static TMP_Text Label(RectTransform parent, string name, string text, Vector2 position, Vector2 size, float fontSize)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, position, size);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = fontSize;
            return label;
        }

        /// <summary>Anchors the rect at its parent's top-left corner, at the position (y grows downwards as negative), with the size.</summary>
        public static void Place(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        internal static void Buttons(KitAlmanacDialog dialog, float y, params (string Name, string Text, Action Click)[] buttons)
        {
            float width = (dialog.Panel!.rect.width - 40 - 20 * (buttons.Length - 1)) / buttons.Length;
            for (int at = 0; at < buttons.Length; at++)
            {
                Button button = KitButton.Create(dialog.Panel, buttons[at].Name, buttons[at].Text, buttons[at].Click, new Vector2(20 + at * (width + 20), -y), new Vector2(width, 40));
                dialog.Window.Focusable(button, at, 9);
            }
        }

        internal static bool Valid(Func<string, string?> validate, string value, TMP_Text status)
        {
            string? error = validate(value);
            status.text = error ?? "";
            return string.IsNullOrEmpty(error);
        }
    }

    public static class KitAlmanacTextEditor
    {
        /// <summary>Edits a text; Apply saves it when validate returns null or "", otherwise shows the error. Read-only shows it with Close.</summary>
        public static void Open(KitWindow owner, string title, string value, Func<string, string?> validate, Action<string> save, bool readOnly = false)
        {
            KitAlmanacDialog? dialog = KitAlmanacDialog.Create(owner, title, new Vector2(700, 500));
            if (dialog == null) return;
            KitTextField field = KitTextField.Create(dialog.Panel!, "Text", KitFieldMode.Text, new Vector2(20, -65), new Vector2(660, 320), value);
            field.Input.interactable = !readOnly;
            dialog.Window.Focusable(field.Input, 0, 0);
            dialog.TypingField = () => field.Focused;
            TMP_Text status = KitAlmanacDialog.Label(dialog.Panel!, "Status", "", new Vector2(20, -395), new Vector2(660, 35), 14);
            if (readOnly)
            {
                KitAlmanacDialog.Buttons(dialog, 440, ("Close", "Close", dialog.Dispose));
                return;
            }
            KitAlmanacDialog.Buttons(dialog, 440,
                ("Apply", "Apply", () => { if (!KitAlmanacDialog.Valid(validate, field.Text, status)) return; string text = field.Text; dialog.Dispose(); save(text); }),
                ("Cancel", "Cancel", dialog.Dispose));
        }
    }

    public static class KitAlmanacChoice
    {
        /// <summary>Picks from choices: one click picks a single value; with several allowed, clicks mark values and Apply hands them over in choice order.</summary>
        public static void Open(KitWindow owner, string title, IReadOnlyList<string> choices, IReadOnlyList<string> selected, bool multiple, Action<IReadOnlyList<string>> done)
        {
            KitAlmanacDialog? dialog = KitAlmanacDialog.Create(owner, title, new Vector2(560, 150 + 45 * choices.Count));
            if (dialog == null) return;
            var marked = new HashSet<string>(selected);
            string Caption(string choice) => multiple ? (marked.Contains(choice) ? "[x] " : "[ ] ") + choice : (marked.Contains(choice) ? "> " : "") + choice;
            for (int at = 0; at < choices.Count; at++)
            {
                string choice = choices[at];
                Button? button = null;
                button = KitButton.Create(dialog.Panel!, "Choice" + at, Caption(choice), () =>
                {
                    if (!multiple) { dialog.Dispose(); done(new[] { choice }); return; }
                    if (!marked.Remove(choice)) marked.Add(choice);
                    button!.GetComponentInChildren<TMP_Text>()!.text = Caption(choice);
                }, new Vector2(20, -65 - 45 * at), new Vector2(520, 40));
                dialog.Window.Focusable(button, 0, at);
            }
            float y = 75 + 45 * choices.Count;
            if (multiple)
                KitAlmanacDialog.Buttons(dialog, y,
                    ("Apply", "Apply", () => { dialog.Dispose(); done(choices.Where(marked.Contains).ToList()); }),
                    ("Cancel", "Cancel", dialog.Dispose));
            else KitAlmanacDialog.Buttons(dialog, y, ("Cancel", "Cancel", dialog.Dispose));
        }
    }

    public static class KitAlmanacList
    {
        /// <summary>Edits a list of values: a field per value (or the caller's own row editor), Remove per row, Add, and Apply once every value is valid.</summary>
        public static void Open(KitWindow owner, string title, IReadOnlyList<string> values, Func<string, string?> validate, Action<IReadOnlyList<string>> save,
            Func<KitWindow, RectTransform, string, Action<string>, Action>? editor = null)
        {
            var items = values.ToList();
            KitAlmanacDialog? dialog = KitAlmanacDialog.Create(owner, title, new Vector2(700, 560));
            if (dialog == null) return;
            var holder = new GameObject("Rows", typeof(RectTransform));
            holder.transform.SetParent(dialog.Panel, false);
            KitAlmanacDialog.Place((RectTransform)holder.transform, new Vector2(20, -65), new Vector2(660, 345));
            TMP_Text status = KitAlmanacDialog.Label(dialog.Panel!, "Status", "", new Vector2(20, -420), new Vector2(660, 35), 14);
            var rows = new List<(GameObject Row, Action? Release)>();
            void Clear()
            {
                foreach (var (row, release) in rows)
                {
                    release?.Invoke();
                    KitUnity.Retire(row);
                }
                rows.Clear();
            }
            void Draw()
            {
                Clear();
                for (int at = 0; at < items.Count; at++)
                {
                    int index = at;
                    var row = new GameObject("Row" + at, typeof(RectTransform));
                    row.transform.SetParent(holder.transform, false);
                    KitAlmanacDialog.Place((RectTransform)row.transform, new Vector2(0, -45 * at), new Vector2(660, 40));
                    var cell = new GameObject("Value", typeof(RectTransform));
                    cell.transform.SetParent(row.transform, false);
                    var rect = (RectTransform)cell.transform;
                    KitAlmanacDialog.Place(rect, Vector2.zero, new Vector2(530, 40));
                    Action? release = null;
                    if (editor != null) release = editor(dialog.Window, rect, items[at], text => items[index] = text);
                    else
                    {
                        KitTextField field = KitTextField.Create(rect, "Value" + at, KitFieldMode.Text, Vector2.zero, new Vector2(530, 40), items[at]);
                        field.Input.onValueChanged.AddListener(text => items[index] = text);
                        dialog.Window.Focusable(field.Input, 0, at);
                    }
                    Button remove = KitButton.Create((RectTransform)row.transform, "Remove" + at, "Remove", () => { items.RemoveAt(index); Draw(); }, new Vector2(540, 0), new Vector2(120, 40));
                    dialog.Window.Focusable(remove, 1, at);
                    rows.Add((row, release));
                }
            }
            dialog.Own(Clear);
            Draw();
            KitAlmanacDialog.Buttons(dialog, 470,
                ("Add", "Add", () => { items.Add(""); Draw(); }),
                ("Apply", "Apply", () =>
                {
                    for (int at = 0; at < items.Count; at++)
                        if (!KitAlmanacDialog.Valid(validate, items[at], status)) { status.text = (at + 1) + ": " + status.text; return; }
                    dialog.Dispose();
                    save(items.ToList());
                }),
                ("Cancel", "Cancel", dialog.Dispose));
        }
    }

    public static class KitAlmanacKeyCapture
    {
        /// <summary>Waits for a key press; with shortcut set, the modifier keys held with it join the chord.</summary>
        public static void Open(KitWindow owner, string title, bool shortcut, Action<KeyboardShortcut> done)
        {
            KitAlmanacDialog? dialog = KitAlmanacDialog.Create(owner, title, new Vector2(500, 200));
            if (dialog == null) return;
            KitAlmanacDialog.Label(dialog.Panel!, "Prompt", shortcut ? "Press a key or a key chord" : "Press a key", new Vector2(20, -65), new Vector2(460, 35), 16);
            KitAlmanacDialog.Buttons(dialog, 130, ("Cancel", "Cancel", dialog.Dispose));
            KeyCaptureListener listener = dialog.Panel!.gameObject.AddComponent<KeyCaptureListener>();
            listener.Shortcut = shortcut;
            listener.Done = chord => { dialog.Dispose(); done(chord); };
        }

        /// <summary>Watches the keyboard each frame while the capture dialog is open.</summary>
        public sealed class KeyCaptureListener : MonoBehaviour
        {
            static readonly KeyCode[] Modifiers =
            {
                KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
                KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand,
            };

            public bool Shortcut;
            public Action<KeyboardShortcut>? Done;

            void Update()
            {
                foreach (KeyCode key in (KeyCode[])Enum.GetValues(typeof(KeyCode)))
                {
                    if (key == KeyCode.None || key >= KeyCode.Mouse0 || (Shortcut && Modifiers.Contains(key)) || !Input.GetKeyDown(key)) continue;
                    KeyCode[] held = Shortcut ? Modifiers.Where(Input.GetKey).ToArray() : new KeyCode[0];
                    Action<KeyboardShortcut>? done = Done;
                    Done = null;
                    done?.Invoke(new KeyboardShortcut(key, held));
                    return;
                }
            }
        }
    }

    public static class KitAlmanacColor
    {
        /// <summary>Edits a colour as #RRGGBB or #RRGGBBAA text.</summary>
        public static void Open(KitWindow owner, string title, Color32 initial, Action<Color> done)
        {
            KitAlmanacDialog? dialog = KitAlmanacDialog.Create(owner, title, new Vector2(500, 250));
            if (dialog == null) return;
            KitTextField field = KitTextField.Create(dialog.Panel!, "Value", KitFieldMode.Text, new Vector2(20, -65), new Vector2(460, 40),
                "#" + initial.r.ToString("X2") + initial.g.ToString("X2") + initial.b.ToString("X2") + initial.a.ToString("X2"));
            dialog.Window.Focusable(field.Input, 0, 0);
            dialog.TypingField = () => field.Focused;
            TMP_Text status = KitAlmanacDialog.Label(dialog.Panel!, "Status", "", new Vector2(20, -115), new Vector2(460, 30), 14);
            KitAlmanacDialog.Buttons(dialog, 170,
                ("Apply", "Apply", () =>
                {
                    if (!TryParse(field.Text, out Color32 colour)) { status.text = "Not a colour: #RRGGBB or #RRGGBBAA"; return; }
                    dialog.Dispose();
                    done(colour);
                }),
                ("Cancel", "Cancel", dialog.Dispose));
        }

        static bool TryParse(string text, out Color32 colour)
        {
            colour = default;
            string hex = text.Trim().TrimStart('#');
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value)) return false;
            if (hex.Length == 6) value = (value << 8) | 0xFF;
            colour = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }
    }
}
