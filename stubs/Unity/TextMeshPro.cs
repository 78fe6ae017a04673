// Stand-in for TextMesh Pro's TMPro text and input field (not the package): they keep their text and listeners; typing plays the keyboard.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextWrappingModes { Normal }

    public sealed class TMP_FontAsset : Object { }

    public class TMP_Text : Graphic
    {
        string value = "";
        public string text { get => value; set => this.value = value ?? ""; }
        public bool richText { get; set; } = true;
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset? font { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        string value = "";

        public TMP_Text? textComponent { get; set; }
        public bool isFocused { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new();

        public string text
        {
            get => value;
            set
            {
                string next = value ?? "";
                if (next == this.value) return;
                this.value = next;
                if (textComponent != null) textComponent.text = next;
                onValueChanged.Invoke(next);
            }
        }

        /// <summary>What a keyboard does: focus, replace the text, leave the field.</summary>
        public void Type(string next)
        {
            if (!IsInteractable()) return;
            isFocused = true;
            text = next;
            isFocused = false;
        }
    }
}
