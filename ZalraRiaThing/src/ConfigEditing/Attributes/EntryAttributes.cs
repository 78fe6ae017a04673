namespace ZalraRia.Thing.ConfigEditing.Attributes;

/// <summary>
/// What one key's attributes asked for, folded out of its tag objects in a fixed order with the first one
/// that speaks deciding a field. Every member a recognized tag can set is here, and the null / false state
/// means "no tag set it", so a key with no attributes at all reads as empty.
/// </summary>
public sealed class EntryAttributes
{
    /// <summary>Position in the section from the <c>Order</c> member, the way ConfigurationManager sorts.</summary>
    public int? Order { get; internal set; }

    /// <summary>Whether the row is shown, or hidden as a field that only exists to serialize.</summary>
    public bool? Browsable { get; internal set; }

    /// <summary>The section the row is grouped under.</summary>
    public string? Category { get; internal set; }

    /// <summary>Whether the row sits behind the Advanced switch.</summary>
    public bool? IsAdvanced { get; internal set; }

    /// <summary>Whether the row cannot be changed, which dims the control.</summary>
    public bool? ReadOnly { get; internal set; }

    /// <summary>The friendlier name ConfigurationManager prefers over the field name.</summary>
    public string? DispName { get; internal set; }

    /// <summary>The tooltip text.</summary>
    public string? Description { get; internal set; }

    /// <summary>True when a DefaultValue tag gave an authored default to use instead of the entry's own.</summary>
    public bool HasDefaultOverride { get; internal set; }

    /// <summary>The override default, in the entry's own converted type; only meaningful when <see cref="HasDefaultOverride"/>.</summary>
    public object? DefaultValue { get; internal set; }

    /// <summary>Whether the per-row default button is suppressed even when the entry has a default.</summary>
    public bool? HideDefaultButton { get; internal set; }

    /// <summary>Whether the row drops its own name and leaves the section or its category to do it.</summary>
    public bool? HideSettingName { get; internal set; }

    /// <summary>Whether a ranged value is drawn as a percentage instead of its raw number.</summary>
    public bool? ShowRangeAsPercent { get; internal set; }

    /// <summary>True when an ObjToStr delegate was authored.</summary>
    public bool HasObjToStr { get; internal set; }

    /// <summary>True when a StrToObj delegate was authored.</summary>
    public bool HasStrToObj { get; internal set; }

    /// <summary>The authored object-to-string delegate, held opaquely and never run.</summary>
    public object? ObjToStr { get; internal set; }

    /// <summary>The authored string-to-object delegate, held opaquely and never run.</summary>
    public object? StrToObj { get; internal set; }

    /// <summary>True when the key has a custom drawer, which would replace the control and is reported, not supported.</summary>
    public bool HasCustomDrawer { get; internal set; }

    /// <summary>True when the key has a custom hotkey drawer, which only applies to a keyboard shortcut.</summary>
    public bool HasCustomHotkeyDrawer { get; internal set; }

    /// <summary>Jötunn's admin-only flag; its presence marks the attribute as one Jötunn shaped.</summary>
    public bool? IsAdminOnly { get; internal set; }

    /// <summary>Jötunn's unlocked flag.</summary>
    public bool? IsUnlocked { get; internal set; }

    /// <summary>True when a Jötunn <c>EntryColor</c> was authored, which no control here can take.</summary>
    public bool HasEntryColor { get; internal set; }

    /// <summary>True when a Jötunn <c>DescriptionColor</c> was authored, which no control here can take.</summary>
    public bool HasDescriptionColor { get; internal set; }

    /// <summary>True when Jötunn's admin-only flag was present.</summary>
    public bool IsJotunnShaped => IsAdminOnly.HasValue;

    /// <summary>True for an entry whose ObjToStr and StrToObj both came from authored code.</summary>
    public bool HasCodecDelegates => HasObjToStr && HasStrToObj;

    /// <summary>The key changes only after a game restart.</summary>
    public bool RequiresRestart { get; internal set; }

    /// <summary>The separator a list-valued key is joined and split on, when its sketch named one.</summary>
    public string? ListSeparator { get; internal set; }

    /// <summary>True when the key's text is allowed to span lines.</summary>
    public bool Multiline { get; internal set; }

    /// <summary>The unit display suffix the sketch named, shown after the value but never part of it.</summary>
    public string? Unit { get; internal set; }

    /// <summary>The step the sketch named for the key's value.</summary>
    public double? Step { get; internal set; }

    /// <summary>True when the charter tag marks the key read-only, which dims the control the way a read-only tag would.</summary>
    public bool CharterReadOnly { get; internal set; }

    /// <summary>True when a key that is not one of the three known tags carries a ReadOnly member that is true.</summary>
    public bool GenericReadOnly { get; internal set; }
}
