// Replacement for the Crucible kit's UI controls (ZalraRia.Cyribex.Crucible.UI: canvas, buttons, tabs, toggles, text fields, tooltips), built from Unity stand-in objects that keep their callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>The kit's UI plug-in: Active while its canvas can show windows.</summary>
    public static class CrucibleUiPlugin
    {
        public static bool Active { get; set; } = true;
    }

    public static class KitCanvas
    {
        static GameObject? root;

        /// <summary>The kit's heading font.</summary>
        public static TMP_FontAsset? Heading { get; } = new() { name = "Heading" };

        /// <summary>The canvas that top-level windows sit on.</summary>
        public static RectTransform Root
        {
            get
            {
                if (!root) root = new GameObject("KitCanvas", typeof(RectTransform));
                return (RectTransform)root!.transform;
            }
        }

        /// <summary>Shrinks the font until the text's longest line fits its width (about half a font size per character).</summary>
        public static void Fit(TMP_Text text)
        {
            float width = text.rectTransform.rect.width;
            int longest = text.text.Split('\n').Max(line => line.Length);
            if (width > 0 && longest > 0) text.fontSize = Mathf.Min(text.fontSize, width / (0.55f * longest));
        }
    }

    public static class KitUnity
    {
        /// <summary>Hides an object at once and destroys it.</summary>
        public static void Retire(GameObject? go)
        {
            if (!go) return;
            go!.SetActive(false);
            UnityEngine.Object.Destroy(go);
        }
    }

    public static class KitTooltip
    {
        /// <summary>The stand-in screens have no pointer to hover, so no tooltip is ever shown or kept.</summary>
        public static void Set(GameObject go, string title, string body) { }
    }

    public static class KitButton
    {
        public static Button Create(RectTransform parent, string name, string text, Action click, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            KitAlmanacDialog.Place((RectTransform)go.transform, position, size);
            KitAlmanacDialog.Label((RectTransform)go.transform, "Label", text, Vector2.zero, size, 16f);
            var button = go.AddComponent<Button>();
            button.onClick.AddListener(() => click());
            return button;
        }
    }

    public static class KitForms
    {
        /// <summary>A button filling its parent, showing a value.</summary>
        public static Button Button(RectTransform parent, string text) =>
            KitButton.Create(parent, "Button", text, () => { }, Vector2.zero, parent.rect.size);
    }

    public sealed class KitTab
    {
        public string Id { get; set; } = "";
        public string Caption { get; set; } = "";
        public Action? Click { get; set; }
    }

    public static class KitTabs
    {
        /// <summary>A row of tab buttons across the width; the selected tab's caption is marked with "> ".</summary>
        public static List<Button> Place(RectTransform parent, List<KitTab> tabs, string selected, float x, float y, float width)
        {
            float each = tabs.Count == 0 ? width : width / tabs.Count;
            return tabs.Select((tab, at) => KitButton.Create(parent, "Tab_" + tab.Id, (tab.Id == selected ? "> " : "") + tab.Caption,
                () => tab.Click?.Invoke(), new Vector2(x + each * at, -y), new Vector2(each, 40f))).ToList();
        }
    }

    /// <summary>An on/off switch: a button whose label shows the state ("[x]" or "[ ]" and the on or off text) and whose click flips it.</summary>
    public sealed class KitToggle
    {
        readonly string on, off;
        readonly Action<bool> changed;

        KitToggle(Button button, bool value, Action<bool> changed, string on, string off)
        {
            Button = button;
            Value = value;
            this.changed = changed;
            this.on = on;
            this.off = off;
        }

        public Button Button { get; }
        public bool Value { get; private set; }

        public static KitToggle Create(RectTransform parent, string name, bool value, Action<bool> changed, Vector2 position, Vector2 size, string on, string off)
        {
            KitToggle? toggle = null;
            Button button = KitButton.Create(parent, name, Caption(value, on, off), () => toggle!.Flip(), position, size);
            toggle = new KitToggle(button, value, changed, on, off);
            return toggle;
        }

        void Flip()
        {
            Value = !Value;
            TMP_Text? label = Button.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = Caption(Value, on, off);
            changed(Value);
        }

        static string Caption(bool value, string on, string off) => value ? "[x] " + on : "[ ] " + off;

        public void Tooltip(string title, string body) => KitTooltip.Set(Button.gameObject, title, body);

        public void Dispose() => KitUnity.Retire(Button ? Button.gameObject : null);
    }

    public enum KitFieldMode { Text, SignedDecimal }

    /// <summary>A one-line text field; SignedDecimal keeps only what a signed decimal number may hold.</summary>
    public sealed class KitTextField
    {
        KitTextField(TMP_InputField input) => Input = input;

        public TMP_InputField Input { get; }
        public string Text { get => Input.text; set => Input.text = value; }
        public bool Focused => Input.isFocused;

        public static KitTextField Create(RectTransform parent, string name, KitFieldMode mode, Vector2 position, Vector2 size, string? text = null, string? placeholder = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            KitAlmanacDialog.Place((RectTransform)go.transform, position, size);
            var input = go.AddComponent<TMP_InputField>();
            input.textComponent = KitAlmanacDialog.Label((RectTransform)go.transform, "Text", "", Vector2.zero, size, 16f);
            go.AddComponent<Hint>().Text = placeholder ?? "";
            if (mode == KitFieldMode.SignedDecimal)
                input.onValueChanged.AddListener(value => input.text = new string(value.Where(c => char.IsDigit(c) || "+-.eE".IndexOf(c) >= 0).ToArray()));
            input.text = text ?? "";
            return new KitTextField(input);
        }

        public void Destroy() => KitUnity.Retire(Input ? Input.gameObject : null);

        /// <summary>The grey text an empty field shows.</summary>
        public sealed class Hint : MonoBehaviour
        {
            public string Text = "";
        }
    }
}
