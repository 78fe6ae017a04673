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
