namespace ZalraRia.Thing.ConfigEditing.Editors;

/// <summary>How a complex setting value is decoded.</summary>
public enum CodecChoice
{
    /// <summary>
    /// None means the value is edited without a codec.
    /// </summary>
    None,
    TomlConverter,
    ModDelegates
}

/// <summary>When an editor commits its value.</summary>
public enum CommitRule
{
    /// <summary>
    /// None means the editor does not commit on its own.
    /// </summary>
    None,
    OnClick,
    OnChoice,
    OnClose,
    OnRelease,
    OnEnter,
    SaveButton,
    OnKey,
    OnKeyRelease,
    ApplyButton
}

/// <summary>The editor shown for a setting.</summary>
public enum EditorKind
{
    Toggle,
    Cycle,
    FlagsDropdown,
    Dropdown,
    Slider,
    Spinner,
    TextField,
    MultilineText,
    KeyCapture,
    ShortcutCapture,
    ColorPicker,
    VectorRow,
    ListEditor,
    RawText,
    /// <summary>
    /// Shows the value without allowing edits.
    /// </summary>
    ReadOnlyText,
    CustomDrawer
}

/// <summary>The value type of a setting.</summary>
public enum SettingKind
{
    Bool,
    Enum,
    Integer,
    Floating,
    String,
    KeyCode,
    KeyboardShortcut,
    Color,
    Vector2,
    Vector3,
    Vector4,
    Quaternion,
    List,
    /// <summary>
    /// Other covers types outside the listed kinds.
    /// </summary>
    Other
}
