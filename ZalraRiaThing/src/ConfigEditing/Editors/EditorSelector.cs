using System.Collections.Generic;
using ZalraRia.Thing.ConfigEditing.Attributes;
using ZalraRia.Thing.ConfigEditing.Values;

namespace ZalraRia.Thing.ConfigEditing.Editors
{
    /// <summary>
    /// One editor offered for an entry. The interface maps each kind onto its own drawing.
    /// </summary>
    public enum EditorKind
    {
        /// <summary>Boolean checkbox.</summary>
        Toggle,
        /// <summary>Single-line text edit, committed on Enter.</summary>
        TextField,
        /// <summary>Multiline text editor, committed on an explicit save.</summary>
        MultilineText,
        /// <summary>The mod's own drawer.</summary>
        CustomDrawer,
        /// <summary>Numeric field committed on Enter, for a value without a range.</summary>
        Spinner,
        /// <summary>Slider committed on release, for a value with a range.</summary>
        Slider,
        /// <summary>One-of-N selection committed when chosen.</summary>
        Dropdown,
        /// <summary>Multi-select over a flags enum, committed when the dropdown closes.</summary>
        FlagsDropdown,
        /// <summary>Cycles through the members of a plain enum.</summary>
        Cycle,
        /// <summary>Captures one key.</summary>
        KeyCapture,
        /// <summary>Captures a main key with optional modifiers.</summary>
        ShortcutCapture,
        /// <summary>Picks a colour, committed when the picker closes.</summary>
        ColorPicker,
        /// <summary>Numeric fields in component order, committed on Enter.</summary>
        VectorRow,
        /// <summary>The display text as one string, committed on Enter.</summary>
        RawText,
        /// <summary>One inner token per line, committed by an explicit apply.</summary>
        ListEditor,
        /// <summary>Display-only, for a value the tool cannot round-trip.</summary>
        ReadOnlyText,
    }

    /// <summary>
    /// When a drawn value is offered back to the session.
    /// </summary>
    public enum CommitRule
    {
        /// <summary>A toggle that acts the moment it is clicked.</summary>
        OnClick,
        /// <summary>A text or number field committed when Enter is pressed.</summary>
        OnEnter,
        /// <summary>A field committed when it loses keyboard focus.</summary>
        OnFocusLost,
        /// <summary>A numeric slider committed when the button is released.</summary>
        OnRelease,
        /// <summary>A picker committed when the expanded control closes.</summary>
        OnClose,
        /// <summary>A list editor committed by an explicit apply control.</summary>
        ApplyButton,
        /// <summary>An option committed when chosen.</summary>
        OnChoice,
        /// <summary>An editor committed by an explicit save control.</summary>
        SaveButton,
        /// <summary>A key captured when pressed.</summary>
        OnKey,
        /// <summary>A shortcut captured when its last key is released.</summary>
        OnKeyRelease,
        /// <summary>No commit at all.</summary>
        None,
    }

    /// <summary>
    /// An editor choice for one entry, with the parameters the drawing needs. This is only a choice: it draws nothing and writes nothing.
    /// </summary>
    public sealed class EditorChoice
    {
        internal EditorChoice(EditorKind kind, CommitRule commit)
        {
            Kind = kind;
            Commit = commit;
        }

        /// <summary>Which editor to draw.</summary>
        public EditorKind Kind { get; }
        /// <summary>When a change made with it is offered back to the session.</summary>
        public CommitRule Commit { get; }
        /// <summary>Components to lay out, for a vector row.</summary>
        public int Fields { get; internal set; }
        /// <summary>True for whole-number drawing.</summary>
        public bool Integral { get; internal set; }
        /// <summary>True when the range should be shown as a percentage; the underlying value is unchanged.</summary>
        public bool Percent { get; internal set; }
        /// <summary>Increment of the slider or spinner, or null for the drawing's own default.</summary>
        public double? Step { get; internal set; }
        /// <summary>Unit label to show beside a slider or spinner value, or null for none.</summary>
        public string Unit { get; internal set; }

        public override string ToString()
        {
            return Kind + " (" + Commit + ")";
        }
    }

    /// <summary>
    /// Chooses an editor for a resolved setting. Pure and deterministic.
    /// </summary>
    public static class EditorSelector
    {
        /// <summary>The longest single-line text offered an ordinary text field rather than the multiline editor.</summary>
        public const int MultilineThreshold = 120;

        /// <summary>
        /// Chooses an editor. A mod's own drawer, or its hotkey drawer for a key or shortcut setting, takes precedence over the built-in editors.
        /// </summary>
        public static EditorChoice Select(SettingShape shape, EntryAttributes attrs, string currentText)
        {
            // A mod's own drawer takes precedence over the built-in controls.
            bool hotkeyShaped = shape.Kind == SettingKind.KeyCode || shape.Kind == SettingKind.KeyboardShortcut;
            // A hotkey drawer counts only for key and shortcut kinds. On any other kind it is
            // ignored, and the built-in editor is used.
            if (attrs.HasCustomDrawer || (hotkeyShaped && attrs.HasCustomHotkeyDrawer))
            {
                // A custom drawer gets CommitRule.None because the tool does not decide when its
                // value is committed.
                return new EditorChoice(EditorKind.CustomDrawer, CommitRule.None);
            }
            return Fallback(shape, attrs, currentText);
        }

        /// <summary>
        /// Chooses an editor by type with no regard for custom drawers: the built-in editors only.
        /// </summary>
        public static EditorChoice Fallback(SettingShape shape, EntryAttributes attrs, string currentText)
        {
            if (shape.Kind == SettingKind.Bool)
            {
                return new EditorChoice(EditorKind.Toggle, CommitRule.OnClick);
            }
            // An acceptable list is checked before the kind switch, so a listed number gets a
            // dropdown rather than a slider. Bool is checked first and always gets a toggle.
            if (shape.AcceptableList != null)
            {
                return new EditorChoice(EditorKind.Dropdown, CommitRule.OnChoice);
            }
            switch (shape.Kind)
            {
                case SettingKind.Enum:
                    if (!shape.IsFlags)
                    {
                        return new EditorChoice(EditorKind.Cycle, CommitRule.OnChoice);
                    }
                    return new EditorChoice(EditorKind.FlagsDropdown, CommitRule.OnClose);
                case SettingKind.Integer:
                case SettingKind.Floating:
                    return Numeric(shape, attrs);
                case SettingKind.String:
                    // A list separator decides the editor before multiline does.
                    if (!string.IsNullOrEmpty(attrs.ListSeparator))
                    {
                        return new EditorChoice(EditorKind.ListEditor, CommitRule.ApplyButton);
                    }
                    // Multiline text, or text too long for one line, gets the multiline editor.
                    if (attrs.Multiline || (currentText != null && (currentText.IndexOf('\n') >= 0 || currentText.Length > MultilineThreshold)))
                    {
                        return new EditorChoice(EditorKind.MultilineText, CommitRule.SaveButton);
                    }
                    return new EditorChoice(EditorKind.TextField, CommitRule.OnEnter);
                case SettingKind.KeyCode:
                    return new EditorChoice(EditorKind.KeyCapture, CommitRule.OnKey);
                case SettingKind.KeyboardShortcut:
                    return new EditorChoice(EditorKind.ShortcutCapture, CommitRule.OnKeyRelease);
                case SettingKind.Color:
                    return new EditorChoice(EditorKind.ColorPicker, CommitRule.OnClose);
                case SettingKind.Vector2:
                    return Vector(2);
                case SettingKind.Vector3:
                    return Vector(3);
                case SettingKind.Vector4:
                case SettingKind.Quaternion:
                    return Vector(4);
                case SettingKind.List:
                    // Without a converter the list cannot be written back, so it is shown read-only.
                    if (!shape.HasConverter)
                    {
                        return ReadOnly();
                    }
                    return new EditorChoice(EditorKind.ListEditor, CommitRule.ApplyButton);
                default:
                    // An unrecognised kind is editable as raw text only when a mod delegate or a
                    // type converter can carry it.
                    if (Codec(shape, attrs) == CodecChoice.None)
                    {
                        return ReadOnly();
                    }
                    return new EditorChoice(EditorKind.RawText, CommitRule.OnEnter);
            }
        }

        /// <summary>
        /// True if the value has a codec for its text form and its built-in editor is not read-only.
        /// </summary>
        public static bool CanEditAsText(SettingShape shape, EntryAttributes attrs)
        {
            // Fallback gets null text because the text only chooses between two editable string
            // editors and cannot make a value read-only.
            return Codec(shape, attrs) != CodecChoice.None && Fallback(shape, attrs, null).Kind != EditorKind.ReadOnlyText;
        }

        /// <summary>Which codec edits a value as text: a mod's delegates before the converter named for its type.</summary>
        public static CodecChoice Codec(SettingShape shape, EntryAttributes attrs)
        {
            if (attrs.HasCodecDelegates)
            {
                return CodecChoice.ModDelegates;
            }
            if (!shape.HasConverter)
            {
                return CodecChoice.None;
            }
            return CodecChoice.TomlConverter;
        }

        private static EditorChoice Numeric(SettingShape shape, EntryAttributes attrs)
        {
            bool integral = shape.Kind == SettingKind.Integer;
            EditorChoice choice;
            if (shape.HasRange)
            {
                choice = new EditorChoice(EditorKind.Slider, CommitRule.OnRelease)
                {
                    Step = attrs.Step ?? (integral ? 1.0 : (shape.RangeMax - shape.RangeMin) / 100.0),
                    Percent = attrs.ShowRangeAsPercent == true,
                };
            }
            else
            {
                choice = new EditorChoice(EditorKind.Spinner, CommitRule.OnEnter)
                {
                    Step = attrs.Step ?? (integral ? 1.0 : (double?)null),
                };
            }
            choice.Integral = integral;
            choice.Unit = attrs.Unit;
            return choice;
        }

        private static EditorChoice Vector(int fields)
        {
            return new EditorChoice(EditorKind.VectorRow, CommitRule.OnEnter) { Fields = fields };
        }

        private static EditorChoice ReadOnly()
        {
            return new EditorChoice(EditorKind.ReadOnlyText, CommitRule.None);
        }
    }
}
