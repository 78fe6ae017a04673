using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Thing.ConfigEditing.Values
{
    /// <summary>
    /// Reads an entry's text into the type the tool commits. Given a <see cref="Editors.SettingShape"/> and inner text it returns an immutable result rather than throwing.
    /// </summary>
    public static class ValueCodec
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Parses one value for an entry whose type resolved to <paramref name="shape"/>. <paramref name="text"/> is the <b>inner</b> BepInEx display form of one element: for a list that is a single member token without its separators, for a scalar the whole value with quotes escaped but without surrounding quotes.
        /// </summary>
        /// <param name="shape">The resolved type shape. Its Kind decides how <paramref name="text"/> is parsed; integer bounds are looked up by short type name.</param>
        /// <param name="text">One inner token, already split out of a list.</param>
        public static ParseResult Parse(Editors.SettingShape shape, string text)
        {
            // Null text is read as empty, so each parser sees a string and rejects it with its own
            // message rather than throwing.
            ParseResult result = ParseKind(shape, text ?? "");
            if (!result.Ok)
            {
                return result;
            }
            // Range clamping runs only after a successful parse, and only for numeric kinds. A
            // range on any other kind is ignored here.
            if (shape.HasRange)
            {
                switch (shape.Kind)
                {
                    case Editors.SettingKind.Integer:
                    case Editors.SettingKind.Floating:
                        result = Clamp(shape, result);
                        break;
                }
            }
            // The acceptable-list check runs after clamping, so an out-of-range value is first
            // pulled to a bound and that bound must itself be one of the options.
            if (shape.AcceptableList != null)
            {
                result = CheckList(shape, result);
            }
            return result;
        }

        private static ParseResult ParseKind(Editors.SettingShape shape, string text)
        {
            switch (shape.Kind)
            {
                case Editors.SettingKind.Bool:
                    if (!bool.TryParse(text.Trim(), out bool b))
                    {
                        return ParseResult.Fail("Expected true or false.");
                    }
                    return ParseResult.Success(b ? "true" : "false", b);
                case Editors.SettingKind.Integer:
                    return Integer(shape, text);
                case Editors.SettingKind.Floating:
                    return Floating(shape, text);
                case Editors.SettingKind.String:
                {
                    string s = BepInExText.Unescape(text);
                    return ParseResult.Success(BepInExText.Escape(s), s);
                }
                case Editors.SettingKind.Enum:
                    return Enum(shape, text);
                case Editors.SettingKind.KeyCode:
                    if (!KeyNames.TryCanonical(text.Trim(), shape.KeyNames, out string key, out string why))
                    {
                        return ParseResult.Fail(why);
                    }
                    return ParseResult.Success(key, key);
                case Editors.SettingKind.KeyboardShortcut:
                    if (!ShortcutValue.TryParse(text, shape.KeyNames, out ShortcutValue shortcut, out string err))
                    {
                        return ParseResult.Fail(err);
                    }
                    return ParseResult.Success(shortcut.ToString(), shortcut);
                case Editors.SettingKind.Color:
                    if (!ColorValue.TryParse(text, out ColorValue color))
                    {
                        return ParseResult.Fail("Expected a color as RRGGBBAA hex.");
                    }
                    return ParseResult.Success(color.ToHex(), color);
                case Editors.SettingKind.Vector2:
                    return Vector(text, "xy");
                case Editors.SettingKind.Vector3:
                    return Vector(text, "xyz");
                case Editors.SettingKind.Vector4:
                case Editors.SettingKind.Quaternion:
                    return Vector(text, "xyzw");
                default:
                    return ParseResult.ConverterNeeded();
            }
        }

        private static ParseResult Integer(Editors.SettingShape shape, string text)
        {
            // Integers parse as decimal, so one path covers every width up to UInt64 without
            // overflow. Only a leading sign is allowed, so "1.5", "1e3" and thousands separators
            // fail.
            if (!decimal.TryParse(text.Trim(), System.Globalization.NumberStyles.AllowLeadingSign, Inv, out decimal value))
            {
                return ParseResult.Fail("Expected a whole number.");
            }
            // An unknown integer type name falls back to the union of Int64 and UInt64, from
            // -9223372036854775808 to 18446744073709551615.
            if (!IntegerBounds(shape.ShortTypeName, out decimal min, out decimal max))
            {
                min = long.MinValue;
                max = ulong.MaxValue;
            }
            if (value < min || value > max)
            {
                return ParseResult.Fail("Expected a whole number from " + min.ToString(Inv) + " to " + max.ToString(Inv) + ".");
            }
            // The success value is always a decimal, whatever the integer width. Clamp relies on
            // that to take its decimal branch.
            return ParseResult.Success(value.ToString(Inv), value);
        }

        private static bool IntegerBounds(string type, out decimal min, out decimal max)
        {
            switch (type)
            {
                case "SByte": min = sbyte.MinValue; max = sbyte.MaxValue; return true;
                case "Byte": min = byte.MinValue; max = byte.MaxValue; return true;
                case "Int16": min = short.MinValue; max = short.MaxValue; return true;
                case "UInt16": min = ushort.MinValue; max = ushort.MaxValue; return true;
                case "Int32": min = int.MinValue; max = int.MaxValue; return true;
                case "UInt32": min = uint.MinValue; max = uint.MaxValue; return true;
                case "Int64": min = long.MinValue; max = long.MaxValue; return true;
                case "UInt64": min = ulong.MinValue; max = ulong.MaxValue; return true;
                default: min = 0m; max = 0m; return false;
            }
        }

        private static ParseResult Floating(Editors.SettingShape shape, string text)
        {
            string s = text.Trim();
            // Decimal settings stay in decimal so that digits beyond double precision survive.
            // Their value is a decimal, so Clamp treats them through its decimal branch too.
            if (shape.ShortTypeName == "Decimal")
            {
                if (!decimal.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out decimal d))
                {
                    return ParseResult.Fail("Expected a number such as 1.5.");
                }
                return ParseResult.Success(d.ToString(Inv), d);
            }
            // NaN and infinities are rejected, so a committed floating value is always finite.
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out double v) || double.IsNaN(v) || double.IsInfinity(v))
            {
                return ParseResult.Fail("Expected a number such as 1.5.");
            }
            if (shape.ShortTypeName == "Single")
            {
                // Checking against float.MaxValue before the cast stops a large double from
                // turning into float infinity. For example, 1e39 is refused rather than saved as
                // Infinity.
                if (Math.Abs(v) > float.MaxValue)
                {
                    return ParseResult.Fail("The number is too large.");
                }
                float f = (float)v;
                // The value is stored widened back to double so that Clamp's double branch handles
                // Single too. The text is the float's own form, so "0.1" stays "0.1" and is not
                // widened to 0.100000001490116.
                return ParseResult.Success(f.ToString(Inv), (double)f);
            }
            // The "R" format gives text that parses back to the same double.
            return ParseResult.Success(v.ToString("R", Inv), v);
        }

        /// <summary>
        /// Clamps an out-of-range value into the setting's range and says so via <see cref="ParseResult.WasClamped"/>, so the interface can state it rather than silently changing what the user typed.
        /// </summary>
        private static ParseResult Clamp(Editors.SettingShape shape, ParseResult parsed)
        {
            if (parsed.Value is decimal d)
            {
                // The range bounds are doubles cast to decimal. The cast throws OverflowException
                // for a bound outside decimal's range, such as double.MaxValue.
                decimal min = (decimal)shape.RangeMin;
                decimal max = (decimal)shape.RangeMax;
                if (d >= min && d <= max)
                {
                    return parsed;
                }
                decimal c = d < min ? min : max;
                // An integer clamped to a fractional bound is written truncated toward zero. For a
                // range 0.5 to 10.5, typing 20 gives the text "10", while the value stays 10.5.
                return ParseResult.Success(shape.Kind == Editors.SettingKind.Integer ? decimal.Truncate(c).ToString(Inv) : c.ToString(Inv), c, true);
            }
            if (parsed.Value is double v)
            {
                if (v >= shape.RangeMin && v <= shape.RangeMax)
                {
                    return parsed;
                }
                double c = v < shape.RangeMin ? shape.RangeMin : shape.RangeMax;
                // A clamped Single is written in float form so that its text matches what Floating
                // would have produced for the same number.
                return ParseResult.Success(shape.ShortTypeName == "Single" ? ((float)c).ToString(Inv) : c.ToString("R", Inv), c, true);
            }
            return parsed;
        }

        /// <summary>
        /// Requires <paramref name="parsed"/> to equal one of the acceptable options. Each option is parsed the same way before comparing, so its normalised text is what is matched.
        /// </summary>
        private static ParseResult CheckList(Editors.SettingShape shape, ParseResult parsed)
        {
            foreach (string option in shape.AcceptableList)
            {
                // Each option goes through the same parser, so "TRUE" in the list matches a typed
                // "true". An option that fails to parse is compared by its raw text instead.
                ParseResult optionResult = ParseKind(shape, option);
                // The comparison is ordinal and uses the normalised text, so for a string kind the
                // match is case-sensitive.
                if (string.Equals(optionResult.Ok ? optionResult.Text : option, parsed.Text, StringComparison.Ordinal))
                {
                    return parsed;
                }
            }
            return ParseResult.Fail("Allowed values: " + string.Join(", ", shape.AcceptableList) + ".");
        }

        private static ParseResult Enum(Editors.SettingShape shape, string text)
        {
            IReadOnlyList<string> names = shape.EnumNames;
            if (!shape.IsFlags)
            {
                // Matching ignores case, but the result takes the member's declared spelling.
                // Typing "fast" gives "Fast" when that member is listed.
                string exact = System.Linq.Enumerable.FirstOrDefault(names, n => string.Equals(n, text.Trim(), StringComparison.OrdinalIgnoreCase));
                if (exact == null)
                {
                    return ParseResult.Fail("Allowed values: " + string.Join(", ", names) + ".");
                }
                return ParseResult.Success(exact, exact);
            }
            HashSet<string> chosen = new HashSet<string>(StringComparer.Ordinal);
            // Splitting on commas means empty text gives a single empty part, which matches no
            // name and fails.
            foreach (string part in text.Split(','))
            {
                // A duplicated flag name is absorbed by the set and saved once.
                string match = System.Linq.Enumerable.FirstOrDefault(names, n => string.Equals(n, part.Trim(), StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    return ParseResult.Fail("Unknown flag '" + part.Trim() + "'. Allowed: " + string.Join(", ", names) + ".");
                }
                chosen.Add(match);
            }
            // "None" combined with other flags is dropped, so "None, A" saves as "A". "None" on
            // its own is kept.
            if (chosen.Count > 1)
            {
                chosen.Remove("None");
            }
            // Flags are written in declaration order, not typed order, so "B, A" and "A, B" give
            // the same text.
            string[] ordered = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(names, chosen.Contains));
            return ParseResult.Success(string.Join(", ", ordered), ordered);
        }

        private static ParseResult Vector(string text, string axes)
        {
            string t = text.Trim();
            if (t.Length < 2 || t[0] != '{' || t[t.Length - 1] != '}')
            {
                return ParseResult.Fail("Expected {\"x\":1.0,...}.");
            }
            t = t.Substring(1, t.Length - 2);
            Dictionary<char, float> values = new Dictionary<char, float>();
            // The body is split on every comma, so a component value cannot itself contain a
            // comma. Empty braces "{}" give one part with no colon and fail.
            foreach (string part in t.Split(','))
            {
                int colon = part.IndexOf(':');
                if (colon < 0)
                {
                    return ParseResult.Fail("Expected \"axis\":number pairs.");
                }
                string key = part.Substring(0, colon).Trim();
                // A key must be exactly one quoted axis letter named in axes. A repeated axis is
                // refused, so the count check below means every axis appeared exactly once.
                if (key.Length != 3 || key[0] != '"' || key[2] != '"' || axes.IndexOf(key[1]) < 0 || values.ContainsKey(key[1]))
                {
                    return ParseResult.Fail("Unexpected component " + key + ".");
                }
                if (!float.TryParse(part.Substring(colon + 1).Trim(), System.Globalization.NumberStyles.Float, Inv, out float v) || float.IsNaN(v) || float.IsInfinity(v))
                {
                    return ParseResult.Fail("Component " + key + " is not a number.");
                }
                values[key[1]] = v;
            }
            if (values.Count != axes.Length)
            {
                return ParseResult.Fail("Expected components " + string.Join(", ", axes.ToCharArray()) + ".");
            }
            // Components are reordered to the axes string, so {"y":2,"x":1} is saved as
            // {"x":1.0,"y":2.0}.
            float[] ordered = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(axes.ToCharArray(), a => values[a]));
            string json = "{" + string.Join(",", System.Linq.Enumerable.Select(axes.ToCharArray(), (a, i) => "\"" + a + "\":" + JsonFloat(ordered[i]))) + "}";
            return ParseResult.Success(json, ordered);
        }

        private static string JsonFloat(float value)
        {
            string text = value.ToString("R", Inv);
            // A whole float gets ".0" appended, so 3 is written as 3.0 and the JSON still reads as
            // a float. Exponent forms such as 1E+20 are left as they are.
            if (text.IndexOfAny(new[] { '.', 'E', 'e' }) < 0)
            {
                return text + ".0";
            }
            return text;
        }
    }

    /// <summary>
    /// Outcome of parsing one value. Immutable: construct it through <see cref="ValueCodec"/> and read it, never assign.
    /// </summary>
    public sealed class ParseResult
    {
        /// <summary>
        /// The constructor is private, so a result can only come from Success, Fail or
        /// ConverterNeeded.
        /// </summary>
        private ParseResult()
        {
        }
        /// <summary>True if the text parsed.</summary>
        public bool Ok { get; private set; }
        /// <summary>The parsed value: bool, decimal, double (also for a Single setting), string, an enum member name or array of flag names, a key name, a ShortcutValue, a ColorValue, or an array of float components for a vector. Null when not <see cref="Ok"/>.</summary>
        public object Value { get; private set; }
        /// <summary>The inner BepInEx display form of the accepted value, ready to be written back as the entry's text. Empty when not <see cref="Ok"/>.</summary>
        public string Text { get; private set; } = "";
        /// <summary>The reason the text was rejected, in plain English. Null when <see cref="Ok"/>.</summary>
        public string Error { get; private set; }
        /// <summary>True if the value was out of range and has been brought inside it.</summary>
        public bool WasClamped { get; private set; }
        /// <summary>True for a type whose display form is decided by a converter the mod brought with it.</summary>
        public bool NeedsModConverter { get; private set; }

        internal static ParseResult Success(string text, object value, bool clamped = false)
        {
            return new ParseResult
            {
                Ok = true,
                Text = text,
                Value = value,
                WasClamped = clamped,
            };
        }

        internal static ParseResult Fail(string error)
        {
            return new ParseResult { Error = error };
        }

        internal static ParseResult ConverterNeeded()
        {
            return new ParseResult
            {
                Error = "This type is converted by the mod's own converter.",
                NeedsModConverter = true,
            };
        }

        public override string ToString()
        {
            return Ok ? "Ok " + Text : "Error " + Error;
        }
    }

    /// <summary>
    /// A colour as four bytes in <c>RRGGBBAA</c> order.
    /// </summary>
    public readonly struct ColorValue : IEquatable<ColorValue>
    {
        public ColorValue(byte r, byte g, byte b, byte a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public string ToHex()
        {
            return R.ToString("X2", CultureInfo.InvariantCulture)
                + G.ToString("X2", CultureInfo.InvariantCulture)
                + B.ToString("X2", CultureInfo.InvariantCulture)
                + A.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>Reads six (no alpha, full opacity) or eight hexadecimal digits, with or without a leading '#'.</summary>
        public static bool TryParse(string text, out ColorValue color)
        {
            color = default;
            string s = (text ?? "").Trim();
            if (s.StartsWith("#", StringComparison.Ordinal))
            {
                s = s.Substring(1);
            }
            if (s.Length != 6 && s.Length != 8)
            {
                return false;
            }
            byte[] channels = new byte[4];
            // Alpha defaults to 255 and is overwritten only when eight digits are given. "FF0000"
            // therefore reads as FF0000FF.
            channels[3] = 255;
            for (int i = 0; i < s.Length / 2; i++)
            {
                // AllowHexSpecifier takes no "0x" prefix and no sign, so each pair must be exactly
                // two hex digits.
                if (!byte.TryParse(s.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out channels[i]))
                {
                    return false;
                }
            }
            color = new ColorValue(channels[0], channels[1], channels[2], channels[3]);
            return true;
        }

        public bool Equals(ColorValue other)
        {
            return R == other.R && G == other.G && B == other.B && A == other.A;
        }

        public override bool Equals(object obj)
        {
            return obj is ColorValue other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Each channel occupies its own 8 bits, so distinct colours get distinct hashes. R
            // values of 128 and above make the hash negative, which is harmless.
            return (R << 24) | (G << 16) | (B << 8) | A;
        }

        public override string ToString()
        {
            return ToHex();
        }
    }

    /// <summary>
    /// A main key with a set of modifiers, equal to another value when it holds the same main key and the same modifiers in any order. <c>ToString</c> puts the main key first, joined by <c> + </c>, and parses back to an equal value.
    /// </summary>
    public sealed class ShortcutValue : IEquatable<ShortcutValue>
    {
        /// <summary>The empty value: no modifiers and the main key is empty. <c>ToString</c> gives <c>None</c>.</summary>
        public static readonly ShortcutValue Empty = new ShortcutValue("", new string[0]);

        private ShortcutValue(string mainKey, IReadOnlyList<string> modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        /// <summary>The main key's name. Empty for the empty shortcut.</summary>
        public string MainKey { get; }
        /// <summary>The modifier key names, in the order they were supplied, without duplicates.</summary>
        public IReadOnlyList<string> Modifiers { get; }
        /// <summary>True for the empty shortcut: no main key named.</summary>
        public bool IsEmpty => MainKey.Length == 0;

        /// <summary>
        /// Reads a shortcut: key names joined by <c>+</c>, spaces around them ignored. Empty text, the literal <c>None</c>, and text that names no key give the empty shortcut.
        /// </summary>
        /// <param name="text">The shortcut text, for example <c>Z</c> or <c>Ctrl + Z</c>.</param>
        /// <param name="knownKeys">Key names to check each part against, or null to accept any name spelled like one.</param>
        public static ShortcutValue Parse(string text, IReadOnlyList<string> knownKeys = null)
        {
            if (!TryParse(text, knownKeys, out ShortcutValue value, out string error))
            {
                throw new FormatException(error);
            }
            return value;
        }

        /// <summary>Reads a shortcut, writing why it was refused to <paramref name="error"/> when it was.</summary>
        public static bool TryParse(string text, IReadOnlyList<string> knownKeys, out ShortcutValue value, out string error)
        {
            value = Empty;
            error = "";
            // Empty or "None" text succeeds with the empty shortcut rather than failing.
            string s = (text ?? "").Trim();
            if (s.Length == 0 || string.Equals(s, "None", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            List<string> parts = new List<string>();
            // A trailing or doubled '+' leaves an empty part, and TryCanonical rejects it as not a
            // key name.
            foreach (string raw in s.Split('+'))
            {
                if (!KeyNames.TryCanonical(raw.Trim(), knownKeys, out string canonical, out error))
                {
                    return false;
                }
                // "None" parts and repeats, compared ignoring case, are skipped. The first
                // distinct key becomes the main key, so "Ctrl + Z" saves Ctrl as main and Z as a
                // modifier.
                if (!string.Equals(canonical, "None", StringComparison.OrdinalIgnoreCase) && !System.Linq.Enumerable.Any(parts, k => string.Equals(k, canonical, StringComparison.OrdinalIgnoreCase)))
                {
                    parts.Add(canonical);
                }
            }
            if (parts.Count == 0)
            {
                return true;
            }
            value = new ShortcutValue(parts[0], System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(parts, 1)));
            return true;
        }

        public override string ToString()
        {
            return IsEmpty ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        public bool Equals(ShortcutValue other)
        {
            if (other == null)
            {
                return false;
            }
            if (!string.Equals(MainKey, other.MainKey, StringComparison.OrdinalIgnoreCase) || Modifiers.Count != other.Modifiers.Count)
            {
                return false;
            }
            // Modifier order is ignored. The equal counts plus the containment test are enough
            // because Modifiers never holds duplicates.
            return Modifiers.All(m => other.Modifiers.Any(o => string.Equals(m, o, StringComparison.OrdinalIgnoreCase)));
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ShortcutValue);
        }

        public override int GetHashCode()
        {
            // Only the modifier count enters the hash, not the names, so equal values hash alike
            // regardless of modifier order.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(MainKey) ^ Modifiers.Count;
        }
    }

    /// <summary>
    /// Checks key names without the game assembly.
    /// </summary>
    public static class KeyNames
    {
        /// <summary>
        /// Checks that <paramref name="name"/> is made of letters, digits and underscores, then resolves it against <paramref name="knownKeys"/> ignoring case, returning the list's own spelling. With no list the name is accepted as typed.
        /// </summary>
        /// <param name="name">One key's name.</param>
        /// <param name="knownKeys">Known key names, or null to accept any name spelled like one.</param>
        public static bool TryCanonical(string name, IReadOnlyList<string> knownKeys, out string canonical, out string error)
        {
            canonical = "";
            error = "";
            // The character check runs before the list lookup, so a name with spaces or symbols
            // fails with "Not a key name" even when a list is given. A null name throws here.
            if (name.Length == 0 || !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                error = "Not a key name: '" + name + "'";
                return false;
            }
            // An empty list is treated like no list, and any well-formed name is accepted.
            if (knownKeys != null && knownKeys.Count > 0)
            {
                string found = System.Linq.Enumerable.FirstOrDefault(knownKeys, k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    error = "Unknown key: '" + name + "'";
                    return false;
                }
                canonical = found;
                return true;
            }
            canonical = name;
            return true;
        }
    }

    /// <summary>
    /// BepInEx's display escaping for a string value.
    /// </summary>
    public static class BepInExText
    {
        /// <summary>Escapes control characters, quotes and backslashes with a backslash sequence.</summary>
        public static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            var result = new System.Text.StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\0': result.Append("\\0"); break;
                    case '\a': result.Append("\\a"); break;
                    case '\b': result.Append("\\b"); break;
                    case '\t': result.Append("\\t"); break;
                    case '\n': result.Append("\\n"); break;
                    case '\v': result.Append("\\v"); break;
                    case '\f': result.Append("\\f"); break;
                    case '\r': result.Append("\\r"); break;
                    // The single quote is escaped too, and Unescape reverses it.
                    case '\'': result.Append("\\'"); break;
                    case '\\': result.Append("\\\\"); break;
                    case '"': result.Append("\\\""); break;
                    default: result.Append(c); break;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Reverses <see cref="Escape"/>. A backslash followed by any other character is left as it stands.
        /// </summary>
        public static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            if (text.IndexOf('\\') < 0)
            {
                return text;
            }
            var result = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A lone trailing backslash is kept as a literal backslash.
                if (c != '\\' || i == text.Length - 1)
                {
                    result.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case '0': result.Append('\0'); break;
                    case 'a': result.Append('\a'); break;
                    case 'b': result.Append('\b'); break;
                    case 't': result.Append('\t'); break;
                    case 'n': result.Append('\n'); break;
                    case 'v': result.Append('\v'); break;
                    case 'f': result.Append('\f'); break;
                    case 'r': result.Append('\r'); break;
                    case '\'': result.Append('\''); break;
                    case '\\': result.Append('\\'); break;
                    case '"': result.Append('"'); break;
                    // An unknown escape such as "\q" is kept as both characters, so an unescape
                    // followed by an escape turns it into "\\q".
                    default: result.Append('\\').Append(next); break;
                }
            }
            return result.ToString();
        }
    }

    /// <summary>
    /// Splits and joins a list value's display form by a given separator.
    /// </summary>
    public static class ListText
    {
        /// <summary>Splits what a list value displays as, one trimmed token per item, or no tokens for an empty value. An empty separator yields the text whole.</summary>
        public static IReadOnlyList<string> Split(string text, string separator)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new string[0];
            }
            if (string.IsNullOrEmpty(separator))
            {
                return new[] { text.Trim() };
            }
            // Every token is trimmed, and empty tokens from adjacent separators are kept as empty
            // items, so "a,,b" split on "," gives three items.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(text.Split(new[] { separator }, StringSplitOptions.None), s => s.Trim()));
        }

        /// <summary>Joins tokens back with the separator, ready to be a value's display form again.</summary>
        public static string Join(IEnumerable<string> items, string separator)
        {
            return string.Join(separator ?? "", items);
        }
    }
}
