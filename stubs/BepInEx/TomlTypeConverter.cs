// Stand-in for BepInEx.Configuration.TomlTypeConverter and KeyboardShortcut: value text in .cfg files, key chords (not the mod loader).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        static readonly Type[] Numbers =
        {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
        };

        static readonly Type[] Vectors = { typeof(Vector2), typeof(Vector3), typeof(Vector4), typeof(Quaternion) };

        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || Numbers.Contains(type)
            || type == typeof(KeyboardShortcut) || type == typeof(Color) || Vectors.Contains(type);

        public static string ConvertToString(object? value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException(valueType + " has no .cfg text form.");
            switch (value)
            {
                case null: return "";
                case string text: return Escape(text);
                case bool flag: return flag ? "true" : "false";
                case Enum: return value.ToString();
                case KeyboardShortcut shortcut: return shortcut.Serialize();
                case Color c: return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
                case Vector2 v: return Json(("x", v.x), ("y", v.y));
                case Vector3 v: return Json(("x", v.x), ("y", v.y), ("z", v.z));
                case Vector4 v: return Json(("x", v.x), ("y", v.y), ("z", v.z), ("w", v.w));
                case Quaternion q: return Json(("x", q.x), ("y", q.y), ("z", q.z), ("w", q.w));
                case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString() ?? "";
            }
        }

        public static object? ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException(valueType.Name + " has no .cfg text form.");
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType == typeof(Color)) return ParseColor(value);
            if (Vectors.Contains(valueType))
            {
                var fields = Regex.Matches(value, "\"(\\w)\"\\s*:\\s*([-+0-9.eE]+|NaN|-?Infinity)").Cast<Match>()
                    .ToDictionary(m => m.Groups[1].Value, m => float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                float F(string name) => fields.TryGetValue(name, out float f) ? f : 0f;
                if (valueType == typeof(Vector2)) return new Vector2(F("x"), F("y"));
                if (valueType == typeof(Vector3)) return new Vector3(F("x"), F("y"), F("z"));
                if (valueType == typeof(Vector4)) return new Vector4(F("x"), F("y"), F("z"), F("w"));
                return new Quaternion(F("x"), F("y"), F("z"), F("w"));
            }
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        static string Hex(float component) =>
            ((int)Math.Round(Math.Max(0f, Math.Min(1f, component)) * 255f)).ToString("X2", CultureInfo.InvariantCulture);

        static Color ParseColor(string value)
        {
            string hex = value.Trim().TrimStart('#');
            // Only six or eight hex digits are read, unlike BepInEx, which parses through Unity's
            // ColorUtility and so also takes the three- and four-digit forms.
            if ((hex.Length != 6 && hex.Length != 8) || !hex.All(Uri.IsHexDigit)) throw new FormatException("Not a colour: " + value);
            float Part(int at) => int.Parse(hex.Substring(at, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255f;
            return new Color(Part(0), Part(2), Part(4), hex.Length == 8 ? Part(6) : 1f);
        }

        static string Json(params (string Name, float Value)[] fields) =>
            "{" + string.Join(",", fields.Select(f => "\"" + f.Name + "\":" + f.Value.ToString(CultureInfo.InvariantCulture))) + "}";

        static string Escape(string text)
        {
            var escaped = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\\\"); break;
                    case '"': escaped.Append("\\\""); break;
                    case '\n': escaped.Append("\\n"); break;
                    case '\r': escaped.Append("\\r"); break;
                    case '\t': escaped.Append("\\t"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        static string Unescape(string text)
        {
            var plain = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { plain.Append(c); continue; }
                char next = text[++i];
                plain.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
            }
            return plain.ToString();
        }
    }

    /// <summary>A main key with held modifier keys, as BepInEx stores hotkeys.</summary>
    public struct KeyboardShortcut
    {
        readonly KeyCode[]? allKeys;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = new[] { mainKey }
                .Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != mainKey && k != KeyCode.None).Distinct().OrderBy(k => k))
                .ToArray();
        }

        KeyboardShortcut(KeyCode[] keys) : this(keys.Length > 0 ? keys[0] : KeyCode.None, keys.Skip(1).ToArray()) { }

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
        IEnumerable<KeyCode> AllKeys => MainKey == KeyCode.None ? Enumerable.Empty<KeyCode>() : allKeys!;

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                // Only the exact " + " separator splits keys, unlike BepInEx, which splits on
                // spaces, '+', ',', ';' and '|'; so "LeftControl+F1" fails to parse here, is
                // logged and gives Empty.
                KeyCode[] keys = (str ?? "").Split(new[] { " + " }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(name => (KeyCode)Enum.Parse(typeof(KeyCode), name)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys);
            }
            catch (SystemException e)
            {
                ConfigLog.Source.LogError("\"" + str + "\" is not a shortcut (keys joined by \" + \"); it is left empty: " + e.Message);
                return Empty;
            }
        }

        public string Serialize() => string.Join(" + ", AllKeys.Select(k => k.ToString()));

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();
        public override bool Equals(object? obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override int GetHashCode() => AllKeys.Aggregate(17, (hash, key) => hash * 31 + (int)key);
    }
}
