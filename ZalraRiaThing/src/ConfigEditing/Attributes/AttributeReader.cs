/*
 * Builds one EntryAttributes from a key's tag objects by matching each tag's short type name and
 * passing the tag to the reader for that name. The readers share the result object and fill a
 * field only while it is still unset, so the first tag that supplies a usable value decides that
 * field. Flag fields set with OR, or set only to true, build up across all tags instead. The typed
 * helpers return null when a member is missing or has an unexpected type, which leaves the field
 * open for a later tag.
 */
using System.Collections.Generic;

namespace ZalraRia.Thing.ConfigEditing.Attributes;

/// <summary>
/// Folds a key's recognized tag objects into one <see cref="EntryAttributes"/>, by tag name, reading only
/// the fields of each whose type matches. Earlier tags win, so put the most specific first.
/// </summary>
public static class AttributeReader
{
    /// <summary>The tag object the generic editor's manager attributes use.</summary>
    public const string ManagerTag = "ConfigurationManagerAttributes";

    /// <summary>The tag object a sketch's editor hints use.</summary>
    public const string HintsTag = "AlmanacHints";

    /// <summary>The tag object that marks a charter entry read-only.</summary>
    public const string CharterTag = "ReadOnlyTag";

    /// <summary>Read the attributes of one sorted key from its tags.</summary>
    public static EntryAttributes Read(IEnumerable<TagObject>? tags)
    {
        var result = new EntryAttributes();
        // A null sequence yields an all-unset result, the same as a key with no tags.
        if (tags == null) return result;

        foreach (var tag in tags)
        {
            if (tag == null) continue;
            // Matching uses the short name, so a tag type in any namespace or nested in any class
            // counts if its last name segment matches.
            switch (tag.ShortName)
            {
                case ManagerTag:
                    ReadManager(tag, result);
                    break;
                case HintsTag:
                    ReadHints(tag, result);
                    break;
                case CharterTag:
                    if (Bool(tag, "ReadOnly") == true) result.CharterReadOnly = true;
                    break;
                default:
                    // Any other tag type whose ReadOnly member is true raises GenericReadOnly,
                    // which is kept apart from the manager tag's ReadOnly.
                    if (Bool(tag, "ReadOnly") == true) result.GenericReadOnly = true;
                    break;
            }
        }
        return result;
    }

    private static void ReadManager(TagObject tag, EntryAttributes a)
    {
        a.Order ??= Int(tag, "Order");
        a.Browsable ??= Bool(tag, "Browsable");
        a.Category ??= Text(tag, "Category");
        a.IsAdvanced ??= Bool(tag, "IsAdvanced");
        a.ReadOnly ??= Bool(tag, "ReadOnly");
        a.DispName ??= Text(tag, "DispName");
        a.Description ??= Text(tag, "Description");

        // The separate flag carries first-wins here, because a null DefaultValue is skipped rather
        // than recorded.
        if (!a.HasDefaultOverride && tag.TryGet("DefaultValue", out var def) && def != null)
        {
            a.HasDefaultOverride = true;
            a.DefaultValue = def;
        }
        a.HideDefaultButton ??= Bool(tag, "HideDefaultButton");
        a.HideSettingName ??= Bool(tag, "HideSettingName");
        a.ShowRangeAsPercent ??= Bool(tag, "ShowRangeAsPercent");

        if (!a.HasObjToStr && Present(tag, "ObjToStr", out var toStr))
        {
            a.HasObjToStr = true;
            a.ObjToStr = toStr;
        }
        if (!a.HasStrToObj && Present(tag, "StrToObj", out var fromStr))
        {
            a.HasStrToObj = true;
            a.StrToObj = fromStr;
        }
        // With OR, these stay true once any manager tag supplies a non-null value.
        a.HasCustomDrawer |= Present(tag, "CustomDrawer", out _);
        a.HasCustomHotkeyDrawer |= Present(tag, "CustomHotkeyDrawer", out _);

        a.IsAdminOnly ??= Bool(tag, "IsAdminOnly");
        a.IsUnlocked ??= Bool(tag, "IsUnlocked");

        a.HasEntryColor |= Present(tag, "EntryColor", out _);
        a.HasDescriptionColor |= Present(tag, "DescriptionColor", out _);
    }

    private static void ReadHints(TagObject tag, EntryAttributes a)
    {
        // Only a true value sets these flags, so a false value on any tag never clears one.
        if (Bool(tag, "RequiresRestart") == true) a.RequiresRestart = true;
        if (Bool(tag, "Multiline") == true) a.Multiline = true;
        a.ListSeparator ??= Text(tag, "ListSeparator");
        a.Unit ??= Text(tag, "Unit");
        a.Step ??= Number(tag, "Step");
    }

    private static bool Present(TagObject tag, string name, out object? value)
    {
        return tag.TryGet(name, out value) && value != null;
    }

    private static bool? Bool(TagObject tag, string name)
    {
        // A member that is present but not a bool gives null, the same as a missing one.
        return tag.TryGet(name, out var value) && value is bool b ? b : (bool?)null;
    }

    private static string? Text(TagObject tag, string name)
    {
        return tag.TryGet(name, out var value) ? value as string : null;
    }

    private static int? Int(TagObject tag, string name)
    {
        if (!tag.TryGet(name, out var value) || value == null) return null;
        long v;
        switch (value)
        {
            case int i: return i;
            case short s: v = s; break;
            case sbyte b: v = b; break;
            case byte b: v = b; break;
            case ushort u: v = u; break;
            case uint u: v = u; break;
            case long l: v = l; break;
            default: return null;
        }
        // Widened values outside int range give null: a uint of 3000000000 exceeds int.MaxValue
        // and is rejected, while a long of -5 becomes -5. A ulong value matches no case and also
        // gives null.
        return v >= int.MinValue && v <= int.MaxValue ? (int?)v : null;
    }

    private static double? Number(TagObject tag, string name)
    {
        if (!tag.TryGet(name, out var value) || value == null) return null;
        // Only these six numeric types are read; a byte or uint Step gives null.
        switch (value)
        {
            case double d: return d;
            case float f: return f;
            case decimal m: return (double)m;
            case int i: return i;
            case long l: return l;
            case short s: return s;
            default: return null;
        }
    }
}
