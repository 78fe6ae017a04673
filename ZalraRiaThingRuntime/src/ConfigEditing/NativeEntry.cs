/*
 * Wraps one BepInEx config entry so it can be shown and edited as text. The constructor reads the
 * entry's description tags into NativeTags and derives a SettingShape from the setting type and
 * any acceptable-values object; both are fixed for the life of the wrapper. Text renders the
 * current value through mod-supplied delegates, plain ToString, or the TOML converter. Parse runs
 * the reverse path: it normalizes text, converts it, type-checks it, rejects non-finite numbers
 * and applies the entry's constraint. It returns a NativeParsedValue that holds either the value,
 * its serialized form and a clamped flag, or an error message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

using BepInEx.Configuration;

using ZalraRia.Thing.ConfigEditing.Attributes;
using ZalraRia.Thing.ConfigEditing.Editors;
using ZalraRia.Thing.ConfigEditing.Values;

using UnityEngine;

namespace ZalraRia.Thing.Runtime.ConfigEditing;

public sealed class NativeEntry
{
    public NativeEntry(ConfigEntryBase entry)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        Tags = NativeTags.Read(entry.Description.Tags);
        Shape = ShapeOf(entry);
    }
    public ConfigEntryBase Entry { get; }
    public NativeTags Tags { get; }
    public EntryAttributes Attributes => Tags.Attributes;
    public SettingShape Shape { get; }
    /// <summary>
    /// Recomputed on every read, and it calls Text(), so a mod's ObjToStr delegate runs each time
    /// the editor choice is asked for.
    /// </summary>
    public EditorChoice Editor => EditorSelector.Select(Shape, Attributes, Text());
    /// <summary>
    /// Key kinds look for CustomHotkeyDrawer first and fall back to CustomDrawer. Other kinds
    /// try CustomDrawer twice, so both lookups give the same result.
    /// </summary>
    public Delegate? CustomDrawer => Tags.First(Shape.Kind is SettingKind.KeyCode or SettingKind.KeyboardShortcut
        ? "CustomHotkeyDrawer" : "CustomDrawer") as Delegate ?? Tags.First("CustomDrawer") as Delegate;
    /// <summary>
    /// Always goes through the TOML converter, even when Text() would use mod delegates or
    /// ToString.
    /// </summary>
    public string RawSerialized()
        => TomlTypeConverter.ConvertToString(Entry.BoxedValue, Entry.SettingType);
    public string Text()
    {
        // A null result from the mod's delegate is shown as an empty string.
        if (EditorSelector.Codec(Shape, Attributes) == CodecChoice.ModDelegates)
            return (string)((Delegate)Attributes.ObjToStr).DynamicInvoke(Entry.BoxedValue) ?? "";
        // Types without a TOML converter fall back to ToString, and a null value becomes an empty
        // string.
        return !Shape.HasConverter ? Entry.BoxedValue?.ToString() ?? "" : RawSerialized();
    }
    public NativeParsedValue Parse(string text)
    {
        try
        {
            var codec = EditorSelector.Codec(Shape, Attributes);
            // Without a codec every edit is refused before any conversion runs.
            if (codec == CodecChoice.None) return new(null, "", false, "Almanac cannot edit this type.");
            // The clamped flag accumulates two sources: ValueCodec's own clamping and the
            // acceptable-values clamp further down.
            object? value; bool clamped = false;
            if (codec == CodecChoice.ModDelegates) value = ((Delegate)Attributes.StrToObj).DynamicInvoke(text);
            else
            {
                // Only these kinds are pre-normalized by ValueCodec; enums and any other kind pass
                // the raw text straight to the TOML converter.
                if (Shape.Kind is SettingKind.String or SettingKind.Integer or SettingKind.Floating
                    or SettingKind.Bool or SettingKind.Vector2 or SettingKind.Vector3 or SettingKind.Vector4
                    or SettingKind.Quaternion or SettingKind.KeyCode or SettingKind.KeyboardShortcut)
                {
                    var parsed = ValueCodec.Parse(Shape, text);
                    if (!parsed.Ok) return new(null, "", false, parsed.Error!);
                    // The normalized text replaces the input, so the converter sees ValueCodec's
                    // form rather than what the user typed.
                    text = parsed.Text; clamped = parsed.WasClamped;
                }
                value = TomlTypeConverter.ConvertToValue(text, Entry.SettingType);
            }
            // Null is accepted only for reference-type settings; any non-null value must be an
            // instance of the setting type.
            if (value == null ? Entry.SettingType.IsValueType : !Entry.SettingType.IsInstanceOfType(value))
                return new(null, "", false, "The converter returned a different setting type.");
            if (!Finite(value)) return new(null, "", false, "Expected finite numeric components.");
            var acceptable = Entry.Description.AcceptableValues;
            if (acceptable != null)
            {
                // For list constraints a value outside the list is refused outright instead of
                // being clamped.
                if (Shape.AcceptableList != null && !acceptable.IsValid(value))
                    return new(null, "", false, "Choose one of the allowed values.");
                // The serialized form is captured before clamping so a change can be detected
                // afterwards; with a range of 0 to 10, input 15 gives raw "15", clamps to 10,
                // serializes to "10", and clamped becomes true.
                string raw = TomlTypeConverter.ConvertToString(value, Entry.SettingType);
                value = acceptable.Clamp(value);
                if (!acceptable.IsValid(value) || !Finite(value))
                    return new(null, "", false, "The value does not satisfy the setting constraint.");
                clamped |= !string.Equals(
                    raw, TomlTypeConverter.ConvertToString(value, Entry.SettingType), StringComparison.Ordinal);
            }
            // On success the serialized text is taken from the final, possibly clamped value.
            return new(value, TomlTypeConverter.ConvertToString(value, Entry.SettingType), clamped, null);
        }
        catch (Exception ex) { return new(null, "", false, ex.GetBaseException().Message); }
    }
    /// <summary>
    /// Checks every float component of the float-based types listed here; values of any other type
    /// count as finite.
    /// </summary>
    private static bool Finite(object? value)
    {
        bool Number(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
        return value is float f ? Number(f)
            : value is double d ? Number(d)
            : value is Vector2 v2 ? Number(v2.x) && Number(v2.y)
            : value is Vector3 v3 ? Number(v3.x) && Number(v3.y) && Number(v3.z)
            : value is Vector4 v4 ? Number(v4.x) && Number(v4.y) && Number(v4.z) && Number(v4.w)
            : value is Quaternion q ? Number(q.x) && Number(q.y) && Number(q.z) && Number(q.w)
            : value is Color c ? Number(c.r) && Number(c.g) && Number(c.b) && Number(c.a)
            : true;
    }
    /// <summary>
    /// Walks the base-type chain, so a subclass of a generic BepInEx constraint type such as
    /// AcceptableValueRange`1 also matches.
    /// </summary>
    private static bool Convention(Type? type, string name)
    {
        for (var t = type; t != null; t = t.BaseType)
            if (t.IsGenericType && t.GetGenericTypeDefinition().FullName == $"BepInEx.Configuration.{name}`1")
                return true;
        return false;
    }
    private static SettingShape ShapeOf(ConfigEntryBase entry)
    {
        var type = entry.SettingType;
        string declared = type.FullName ?? type.Name;
        // The kind is chosen from the type's full name, not from the Type itself.
        var kind = SettingShape.KindOf(declared);
        // An enum whose kind is KeyCode keeps the key shape instead of an enum shape.
        var shape = type.IsEnum && kind != SettingKind.KeyCode
            ? SettingShape.Enum(declared, Enum.GetNames(type),
                type.IsDefined(typeof(FlagsAttribute), false))
            : SettingShape.Of(kind, declared, TomlTypeConverter.CanConvert(type));
        // Both key kinds carry the full list of Unity KeyCode names.
        if (kind is SettingKind.KeyCode or SettingKind.KeyboardShortcut)
            shape = shape.WithKeyNames(Enum.GetNames(typeof(KeyCode)));
        var acceptable = entry.Description.AcceptableValues;
        if (acceptable == null) return shape;
        if (Convention(acceptable.GetType(), "AcceptableValueRange"))
        {
            var t = acceptable.GetType();
            // Bounds are read by reflection and widened to double using the invariant culture; an
            // int range of 1 to 5 becomes 1.0 and 5.0.
            double min = Convert.ToDouble(t.GetProperty("MinValue")!.GetValue(acceptable),
                CultureInfo.InvariantCulture);
            double max = Convert.ToDouble(t.GetProperty("MaxValue")!.GetValue(acceptable),
                CultureInfo.InvariantCulture);
            shape = shape.WithRange(min, max);
        }
        // Each allowed value is serialized with the same converter as the setting, so list entries
        // compare directly with RawSerialized output.
        if (Convention(acceptable.GetType(), "AcceptableValueList"))
            shape = shape.WithList(((IEnumerable)acceptable.GetType().GetProperty("AcceptableValues")!
                .GetValue(acceptable)).Cast<object>()
                .Select(value => TomlTypeConverter.ConvertToString(value, type)));
        return shape;
    }
}
