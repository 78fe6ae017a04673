/*
 * Defines one setting in two parts: a non-generic base holds the validated section, key, scope,
 * description, choice names and shortcut flag, and a generic subclass holds the typed default, an
 * optional range and the normalizing function. Settings are built through the static factories
 * Toggle, Integer, Choice, Text and Shortcut, and each factory supplies the normalize rule (plus
 * the range, for Integer). The boxed members DefaultValue, Minimum, Maximum and NormalizeBoxed let
 * callers handle a setting of any value type through the base class.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Thing.Admin;

namespace ZalraRia.Thing.Config
{
    public abstract class ThingSetting
    {
        private static readonly IReadOnlyList<string> NoChoices = Array.Empty<string>();

        /// <summary>
        /// Being protected private, this constructor can only be reached by derived classes in this
        /// assembly. Section and key must be non-blank and already trimmed, since Id joins them
        /// with a dot and Find trims the id it is given before comparing.
        /// </summary>
        protected private ThingSetting(string section, string key, SettingScope scope, string description, IReadOnlyList<string> choices, bool hotkey)
        {
            if (string.IsNullOrWhiteSpace(section) || section.Trim() != section)
            {
                throw new ArgumentException("Expected a trimmed section name.", nameof(section));
            }

            if (string.IsNullOrWhiteSpace(key) || key.Trim() != key)
            {
                throw new ArgumentException("Expected a trimmed key.", nameof(key));
            }

            if (!Enum.IsDefined(typeof(SettingScope), scope))
            {
                throw new ArgumentException("Unknown scope.", nameof(scope));
            }

            if (string.IsNullOrWhiteSpace(description))
            {
                throw new ArgumentException("Expected a description.", nameof(description));
            }

            // Shortcut passes its scope argument through unchanged, so calling it with any scope
            // other than Local throws here.
            if (hotkey && scope != SettingScope.Local)
            {
                throw new ArgumentException(section + "." + key + ": a keyboard shortcut is a Local setting.", nameof(hotkey));
            }

            Section = section;
            Key = key;
            Scope = scope;
            Description = description;
            // A null choices list becomes the shared empty list, so Choices is never null.
            Choices = choices ?? NoChoices;
            Hotkey = hotkey;
        }

        public string Section { get; }

        public string Key { get; }

        public string Id => Section + "." + Key;

        public SettingScope Scope { get; }

        public string Description { get; }

        public IReadOnlyList<string> Choices { get; }

        // True for a Shortcut setting.
        public bool Hotkey { get; }

        /// <summary>
        /// Only Local settings count as lockable.
        /// </summary>
        public bool Lockable => Scope == SettingScope.Local;

        public abstract Type ValueType { get; }

        public abstract object DefaultValue { get; }

        public abstract object Minimum { get; }                 // null when there is none

        public abstract object Maximum { get; }

        public abstract object NormalizeBoxed(object value);    // expects ValueType; Default when it is something else

        public override string ToString() => Id + " (" + Scope + ")";

        public static ThingSetting<bool> Toggle(string section, string key, bool defaultValue, SettingScope scope, string description)
            => new ThingSetting<bool>(section, key, scope, description, defaultValue, null, v => v);

        /// <summary>
        /// Rejects a minimum above the maximum; equal bounds are allowed and pin every value to
        /// that number.
        /// </summary>
        public static ThingSetting<int> Integer(string section, string key, int defaultValue, int min, int max, SettingScope scope, string description)
        {
            if (min > max)
            {
                throw new ArgumentException("Minimum above maximum.", nameof(min));
            }

            // Clamps into the range: with min 1 and max 50, 70 becomes 50 and -3 becomes 1.
            return new ThingSetting<int>(section, key, scope, description, defaultValue, (min, max), v => Math.Min(max, Math.Max(min, v)));
        }

        /// <summary>
        /// An undefined enum value, such as a cast integer with no matching member, falls back to
        /// the default; Choices lists the enum's member names.
        /// </summary>
        public static ThingSetting<TEnum> Choice<TEnum>(string section, string key, TEnum defaultValue, SettingScope scope, string description)
            where TEnum : struct, Enum
            => new ThingSetting<TEnum>(section, key, scope, description, defaultValue, null,
                v => Enum.IsDefined(typeof(TEnum), v) ? v : defaultValue, Enum.GetNames(typeof(TEnum)));

        public static ThingSetting<string> Text(string section, string key, string defaultValue, SettingScope scope, string description, Func<string, string> normalize)
        {
            if (normalize == null)
            {
                throw new ArgumentNullException(nameof(normalize));
            }

            return new ThingSetting<string>(section, key, scope, description, defaultValue, null, normalize);
        }

        /// <summary>
        /// Null becomes empty and surrounding whitespace is removed; the key text is not checked in
        /// any other way.
        /// </summary>
        public static ThingSetting<string> Shortcut(string section, string key, string defaultValue, SettingScope scope, string description)
            => new ThingSetting<string>(section, key, scope, description, defaultValue, null, v => (v ?? "").Trim(), null, true);
    }

    public sealed class ThingSetting<T> : ThingSetting
    {
        private readonly Func<T, T> normalize;
        /// <summary>
        /// Only Integer supplies a range; every other factory leaves it null, so Minimum and
        /// Maximum are null for those settings.
        /// </summary>
        private readonly (T Min, T Max)? range;

        // Internal: ThingSetting's factories construct these.
        internal ThingSetting(string section, string key, SettingScope scope, string description, T defaultValue, (T Min, T Max)? range, Func<T, T> normalize, IReadOnlyList<string> choices = null, bool hotkey = false)
            : base(section, key, scope, description, choices, hotkey)
        {
            this.normalize = normalize ?? throw new ArgumentNullException(nameof(normalize));
            this.range = range;

            // The default must already satisfy its own rule: an Integer with default 60 and max 50
            // normalizes to 50, which differs, so it throws.
            if (!EqualityComparer<T>.Default.Equals(normalize(defaultValue), defaultValue))
            {
                throw new ArgumentException(Id + ": the default is outside its own rule.", nameof(defaultValue));
            }
            Default = defaultValue;
        }

        public T Default { get; }

        public T Normalize(T value) => normalize(value);

        public override Type ValueType => typeof(T);

        public override object DefaultValue => Default;

        public override object Minimum => range.HasValue ? (object)range.Value.Min : null;

        public override object Maximum => range.HasValue ? (object)range.Value.Max : null;

        /// <summary>
        /// A value of another type, or null, gives Default rather than an exception.
        /// </summary>
        public override object NormalizeBoxed(object value) => value is T v ? Normalize(v) : Default;
    }
}
