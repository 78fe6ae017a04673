using System;
using System.Collections.Generic;

namespace ZalraRia.Thing.ConfigEditing.Attributes;

/// <summary>
/// One tag object attached to a key: the type name it was written with and its member values by name.
/// </summary>
public sealed class TagObject
{
    public TagObject(string typeName, IReadOnlyDictionary<string, object> members)
    {
        // Null inputs become empty, so lookups and ShortName never meet null.
        TypeName = typeName ?? "";
        Members = members ?? new Dictionary<string, object>();
        ShortName = ShortTypeName(TypeName);
    }

    /// <summary>The tag's full type name.</summary>
    public string TypeName { get; }

    /// <summary>The tag's type name without namespace, declaring type or generic-argument list.</summary>
    public string ShortName { get; }

    /// <summary>The tag's member values by member name.</summary>
    public IReadOnlyDictionary<string, object> Members { get; }

    /// <summary>Look up one member's value by name.</summary>
    public bool TryGet(string member, out object value) => Members.TryGetValue(member, out value);

    /// <summary>A type name without its namespace, declaring type, and generic-argument list.</summary>
    public static string ShortTypeName(string typeName)
    {
        var name = typeName ?? "";
        // Cut at the backtick first, so dots inside generic arguments cannot be taken as the
        // namespace split.
        int tick = name.IndexOf('`');
        if (tick >= 0) name = name.Substring(0, tick);
        // The later of '.' and '+' wins, so "A.B+C`1" gives "C".
        int last = Math.Max(name.LastIndexOf('.'), name.LastIndexOf('+'));
        return last < 0 ? name : name.Substring(last + 1);
    }
}
