using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Thing.ConfigEditing.Attributes;

namespace ZalraRia.Thing.ConfigEditing.Editors;

/// <summary>
/// How the editor should present one value: the kind of input widget, what names an enum has, whether
/// the type is marked as a flags enum, and the value range or list a sketch declared.
/// This describes the *value*; the per-key attributes (order, default override, codec delegates)
/// live in <see cref="EntryAttributes"/>.
/// </summary>
public sealed class SettingShape
{
    /// <summary>The names of the enum's members, for <see cref="SettingKind.Enum"/>.</summary>
    public IReadOnlyList<string> EnumNames { get; private set; } = NoNames;

    /// <summary>True when the enum type is marked <c>[Flags]</c>.</summary>
    public bool IsFlags { get; private set; }

    /// <summary>True when a value range was declared.</summary>
    public bool HasRange { get; private set; }

    /// <summary>Lower bound when <see cref="HasRange"/>.</summary>
    public double RangeMin { get; private set; }

    /// <summary>Upper bound when <see cref="HasRange"/>.</summary>
    public double RangeMax { get; private set; }

    /// <summary>When set, the value must be one of these.</summary>
    public IReadOnlyList<string>? AcceptableList { get; private set; }

    /// <summary>The kind of value, also used to choose a widget.</summary>
    public SettingKind Kind { get; }

    /// <summary>The value's type name as it appears in the file.</summary>
    public string TypeName { get; }

    /// <summary>The type name without its namespace and generic-argument list, for display and matching.</summary>
    public string ShortTypeName => TagObject.ShortTypeName(TypeName);

    /// <summary>True when the entry has a converter.</summary>
    public bool HasConverter { get; }

    /// <summary>The key names a <see cref="SettingKind.KeyboardShortcut"/> offers, for the key picker.</summary>
    public IReadOnlyList<string> KeyNames { get; private set; } = NoNames;

    /// <summary>
    /// The only constructor; every instance comes from Of or Copy, so the With methods can never
    /// change a shape another caller already holds.
    /// </summary>
    private SettingShape(SettingKind kind, string typeName, bool hasConverter)
    {
        Kind = kind;
        // A null type name becomes empty, so ShortTypeName and KindOf never see null.
        TypeName = typeName ?? "";
        HasConverter = hasConverter;
    }

    /// <summary>A descriptor with only the kind and type set; callers refine it with the With... methods.</summary>
    public static SettingShape Of(SettingKind kind, string typeName, bool hasConverter = true) =>
        new SettingShape(kind, typeName, hasConverter);

    /// <summary>The shape of a boolean, which has a converter.</summary>
    public static SettingShape Bool() => Of(SettingKind.Bool, "System.Boolean");

    /// <summary>The shape of a string, which has a converter.</summary>
    public static SettingShape String() => Of(SettingKind.String, "System.String");

    /// <summary>The shape of an integer type, which has a converter.</summary>
    public static SettingShape Integer(string typeName) => Of(SettingKind.Integer, typeName);

    /// <summary>The shape of a floating type, which has a converter.</summary>
    public static SettingShape Floating(string typeName) => Of(SettingKind.Floating, typeName);

    /// <summary>The shape of an enum, with the names a dropdown needs and whether it is marked as flags.</summary>
    public static SettingShape Enum(string typeName, IEnumerable<string> names, bool flags = false)
    {
        var shape = Of(SettingKind.Enum, typeName);
        // Copied to an array, so later changes to the caller's sequence do not reach the shape.
        shape.EnumNames = names.ToArray();
        shape.IsFlags = flags;
        return shape;
    }

    /// <summary>This shape with the given value range applied.</summary>
    /// <exception cref="ArgumentException">The maximum is below the minimum.</exception>
    public SettingShape WithRange(double min, double max)
    {
        // Equal bounds pass, giving a range of one value; a NaN bound fails both comparisons and
        // is not rejected here.
        if (min > max) throw new ArgumentException("Range minimum is above maximum");
        // Works on a copy and leaves this shape unchanged, so a shared base shape can be refined
        // in different ways.
        var s = Copy();
        s.HasRange = true;
        s.RangeMin = min;
        s.RangeMax = max;
        return s;
    }

    /// <summary>This shape with the given allowed value list applied.</summary>
    public SettingShape WithList(IEnumerable<string> values)
    {
        var s = Copy();
        s.AcceptableList = values.ToArray();
        return s;
    }

    /// <summary>This shape with the key names a keyboard-shortcut picker should offer.</summary>
    public SettingShape WithKeyNames(IEnumerable<string> names)
    {
        var s = Copy();
        s.KeyNames = names.ToArray();
        return s;
    }

    /// <summary>The kind to show for a type name alone, before any tag or codec looking.</summary>
    public static SettingKind KindOf(string typeName)
    {
        var full = typeName ?? "";
        // Arrays are checked first, since the backtick test below would not see them.
        if (full.EndsWith("[]", StringComparison.Ordinal)) return SettingKind.List;
        // A generic name carries a backtick before its arity, as in
        // "System.Collections.Generic.List`1[...]"; that part is cut off before the name is
        // matched.
        int tick = full.IndexOf('`');
        if (tick >= 0)
        {
            var shortName = TagObject.ShortTypeName(full.Substring(0, tick));
            // Only these three generic containers count as lists; any other generic, a Dictionary
            // included, is Other.
            if (shortName == "List" || shortName == "IList" || shortName == "HashSet") return SettingKind.List;
            return SettingKind.Other;
        }
        // Matching on the short name means a type with the same last name from any namespace gets
        // the same kind.
        switch (TagObject.ShortTypeName(full))
        {
            case "Boolean": return SettingKind.Bool;
            case "SByte":
            case "Int16":
            case "Int32":
            case "Int64":
            case "Byte":
            case "UInt16":
            case "UInt32":
            case "UInt64":
                return SettingKind.Integer;
            case "Decimal":
            case "Single":
            case "Double":
                return SettingKind.Floating;
            case "String": return SettingKind.String;
            case "KeyCode": return SettingKind.KeyCode;
            case "KeyboardShortcut": return SettingKind.KeyboardShortcut;
            case "Color": return SettingKind.Color;
            case "Vector2": return SettingKind.Vector2;
            case "Vector3": return SettingKind.Vector3;
            case "Vector4": return SettingKind.Vector4;
            case "Quaternion": return SettingKind.Quaternion;
            default: return SettingKind.Other;
        }
    }

    /// <summary>
    /// Copies every refinable property; a property added later must be added here too, or the With
    /// methods will drop it.
    /// </summary>
    private SettingShape Copy() => new SettingShape(Kind, TypeName, HasConverter)
    {
        IsFlags = IsFlags,
        EnumNames = EnumNames,
        HasRange = HasRange,
        RangeMin = RangeMin,
        RangeMax = RangeMax,
        AcceptableList = AcceptableList,
        KeyNames = KeyNames,
    };

    private static readonly string[] NoNames = Array.Empty<string>();

    /// <summary>The type's kind and name, for diagnostics.</summary>
    public override string ToString() => Kind + " " + TypeName;
}
