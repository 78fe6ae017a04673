// Stand-in for BepInEx.Configuration entries and acceptable-value constraints (not the mod loader).
using System;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object? defaultValue, ConfigDescription? configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are for " + Description.AcceptableValues.ValueType.Name + ", not " + settingType.Name + ".");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object? DefaultValue { get; }
        public abstract object? BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                ConfigLog.Source.LogWarning(Definition + " keeps its value; \"" + value + "\" does not read as " + SettingType.Name + ": " + e.Message);
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value!) : value;

        protected void OnSettingChanged() => ConfigFile.OnSettingChanged(this);

        /// <summary>The entry's description, as comment lines above its value.</summary>
        internal void WriteDescription(StringBuilder text)
        {
            // Only the description is written, unlike BepInEx, which also writes the setting type,
            // the default value and any acceptable-values line for each entry.
            if (Description.Description.Length > 0)
                text.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription? configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        public event EventHandler? SettingChanged;

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                // The entry's own event gets EventArgs.Empty, unlike BepInEx, which passes the
                // file's SettingChangedEventArgs on to it.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged();
            }
        }

        public override object? BoxedValue
        {
            get => typedValue;
            set => Value = (T)value!;
        }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass here, unlike BepInEx, which throws unless the minimum is below the
            // maximum.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The range's minimum is above its maximum.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    }

    static class ConfigLog
    {
        internal static readonly ManualLogSource Source = new ManualLogSource("BepInEx");
    }
}
