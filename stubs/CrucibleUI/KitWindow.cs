// Replacement for the Crucible kit's UI windows (ZalraRia.Cyribex.Crucible.UI.KitWindow), built from Unity stand-in objects; also the text screen the example shows and clicks.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public sealed class KitWindow
    {
        static readonly List<KitWindow> windows = new();
        readonly Dictionary<Selectable, (int X, int Y)> focus = new();
        bool gone;

        KitWindow(string name, GameObject root, ZNetPeer? side)
        {
            Name = name;
            Root = root;
            Side = side;
        }

        public string Name { get; }
        public GameObject Root { get; }
        public RectTransform Panel => (RectTransform)Root.transform;
        public bool IsOpen { get; private set; }

        /// <summary>Stand-in: the side (host = null, or a peer's client) that built the window.</summary>
        public ZNetPeer? Side { get; }

        /// <summary>Raised when an open window is closed.</summary>
        public event Action? Closed;

        internal event Action? Gone;

        /// <summary>Builds a hidden window on the kit canvas, or inside a parent panel; Open shows it.</summary>
        public static KitWindow? Create(string name, Vector2 size, RectTransform? parent = null, bool closable = true, bool draggable = true)
        {
            var root = new GameObject(name, typeof(RectTransform));
            root.transform.SetParent(parent ?? KitCanvas.Root, false);
            KitAlmanacDialog.Place((RectTransform)root.transform, Vector2.zero, size);
            var window = new KitWindow(name, root, StandIn.Side);
            root.AddComponent<KitWindowRoot>().Window = window;
            root.SetActive(false);
            windows.Add(window);
            return window;
        }

        public void Open()
        {
            if (gone || IsOpen) return;
            IsOpen = true;
            Root.SetActive(true);
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            if (Root) Root.SetActive(false);
            Closed?.Invoke();
        }

        public void Destroy()
        {
            if (Root) KitUnity.Retire(Root);
            else Retired();
        }

        internal void Retired()
        {
            if (gone) return;
            gone = true;
            IsOpen = false;
            windows.Remove(this);
            Gone?.Invoke();
        }

        /// <summary>Places a control in the window's keyboard and pad navigation grid.</summary>
        public void Focusable(Selectable control, int x, int y = 0) => focus[control] = (x, y);

        public void Unfocusable(Selectable control) => focus.Remove(control);

        // ---- Stand-in screen: the example's show / click / type ----

        /// <summary>Open windows, oldest first (a dialog comes after the window it sits on).</summary>
        public static IReadOnlyList<KitWindow> Shown => windows.Where(w => w.IsOpen && w.Root && w.Root.activeInHierarchy).ToList();

        /// <summary>Every open window as text: a header, then a line per label, field and button; controls are numbered for Click and Type.</summary>
        public static IReadOnlyList<string> Describe()
        {
            var lines = new List<string>();
            var controls = new List<Selectable>();
            foreach (KitWindow window in Shown)
            {
                lines.Add("== " + window.Name + " (" + (window.Side == null ? "host" : window.Side.m_playerName) + ") ==");
                window.Walk(window.Root, lines, controls);
            }
            if (lines.Count == 0) lines.Add("(no open windows)");
            return lines;
        }

        /// <summary>Clicks a button given by its number in Describe, its label or its name; returns an error, or "" when clicked.</summary>
        public static string Click(string what)
        {
            (KitWindow window, Selectable control)? found = Find(what, c => c is Button);
            if (found == null) return "no button '" + what + "'";
            var (window, control) = found.Value;
            if (!control.IsInteractable()) return "'" + what + "' cannot be used now";
            StandIn.As(window.Side, ((Button)control).Click);
            return "";
        }

        /// <summary>Types into a text field given by its number, name or placeholder, then presses Enter; returns an error, or "".</summary>
        public static string Type(string field, string text)
        {
            (KitWindow window, Selectable control)? found = Find(field, c => c is TMP_InputField);
            if (found == null) return "no field '" + field + "'";
            var (window, control) = found.Value;
            if (!control.IsInteractable()) return "'" + field + "' cannot be used now";
            StandIn.As(window.Side, () => ((TMP_InputField)control).Type(text));
            return "";
        }

        static (KitWindow, Selectable)? Find(string what, Func<Selectable, bool> kind)
        {
            var all = new List<(KitWindow Window, Selectable Control)>();
            foreach (KitWindow window in Shown)
            {
                var controls = new List<Selectable>();
                window.Walk(window.Root, new List<string>(), controls);
                all.AddRange(controls.Select(c => (window, c)));
            }
            if (int.TryParse(what, out int number))
                return number >= 1 && number <= all.Count && kind(all[number - 1].Control) ? all[number - 1] : null;
            // The topmost window first, as a mouse would reach it.
            foreach (var group in all.Where(e => kind(e.Control)).GroupBy(e => e.Window).Reverse())
            {
                var exact = group.FirstOrDefault(e => Names(e.Control).Any(n => n == what));
                if (exact.Control == null) exact = group.FirstOrDefault(e => Names(e.Control).Any(n => string.Equals(n, what, StringComparison.OrdinalIgnoreCase)));
                if (exact.Control != null) return exact;
                var partial = group.Where(e => Names(e.Control).Any(n => n.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                if (partial.Count == 1) return partial[0];
            }
            return null;
        }

        /// <summary>What a control answers to: its object name, its whole label and the label's first line.</summary>
        static IEnumerable<string> Names(Selectable control)
        {
            yield return control.name;
            string label = Label(control);
            yield return label;
            yield return label.Split('\n')[0];
        }

        static string Label(Selectable control) => control switch
        {
            TMP_InputField field => field.text.Length > 0 ? field.text : field.GetComponent<KitTextField.Hint>()?.Text ?? "",
            _ => control.GetComponentInChildren<TMP_Text>()?.text ?? "",
        };

        static string OneLine(string text) => text.Replace("\r", "").Replace("\n", " | ");

        void Walk(GameObject go, List<string> lines, List<Selectable> controls)
        {
            if (!go.activeInHierarchy) return;
            KitWindowRoot? root = go.GetComponent<KitWindowRoot>();
            if (root != null && root.Window != this) return;
            if (go.GetComponent<Selectable>() is Selectable control)
            {
                controls.Add(control);
                string state = control.interactable ? "" : " (off)";
                if (control is TMP_InputField field)
                {
                    string hint = field.GetComponent<KitTextField.Hint>()?.Text ?? "";
                    lines.Add("  [" + controls.Count + "] " + field.name + " = \"" + OneLine(field.text) + "\"" + (field.text.Length == 0 && hint.Length > 0 ? " (" + hint + ")" : "") + state);
                }
                else lines.Add("  [" + controls.Count + "] " + control.name + ": " + OneLine(Label(control)) + state);
                return;
            }
            if (go.GetComponent<TMP_Text>() is TMP_Text text && text.text.Length > 0) lines.Add("  " + OneLine(text.text));
            foreach (Transform child in go.transform) Walk(child.gameObject, lines, controls);
        }
    }

    /// <summary>Marks a window's root object; the window is gone when the object is destroyed.</summary>
    public sealed class KitWindowRoot : MonoBehaviour
    {
        public KitWindow? Window;

        void OnDestroy() => Window?.Retired();
    }
}
