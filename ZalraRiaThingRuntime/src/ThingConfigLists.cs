/*
 * Converts list-valued BepInEx config entries to and from per-item text for an editor. Element
 * checks the entry and finds its item type, and Shape describes that item type for editing. Read
 * renders the current items into an encoded ConfigListDocument. Serialize parses the submitted
 * items, rebuilds a container of the entry's own setting type, and renders it as one TOML string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.ConfigEditing.Editors;
using ZalraRia.Thing.ConfigEditing.Values;
using ZalraRia.Thing.RemoteConfig;
namespace ZalraRia.Thing.Runtime
{
    /// <summary>Native lists are exact bounded TOML arrays, never scalar comma text.</summary>
    internal static class ThingConfigLists
    {
        /// <summary>
        /// Accepts only list-shaped entries that have a converter and no codec delegates. The item
        /// type comes from a one-dimensional array, or from the first generic argument of a
        /// concrete IList type with a parameterless constructor. That item type must itself be
        /// TOML-convertible; any other case throws NotSupportedException.
        /// </summary>
        private static Type Element(ConfigEditing.NativeEntry native)
        {
            Type type = native.Entry.SettingType;
            if (native.Shape.Kind != SettingKind.List || !native.Shape.HasConverter ||
                native.Attributes.HasCodecDelegates) throw new NotSupportedException();
            Type element = type.IsArray && type.GetArrayRank() == 1 ? type.GetElementType()
                : !type.IsAbstract && typeof(IList).IsAssignableFrom(type) &&
                    type.GetConstructor(Type.EmptyTypes) != null ? type.GetGenericArguments().FirstOrDefault() : null;
            if (element == null || !TomlTypeConverter.CanConvert(element)) throw new NotSupportedException();
            return element;
        }

        /// <summary>
        /// Non-key enums get an enum shape that lists their names and whether they carry
        /// FlagsAttribute. Key code and keyboard shortcut shapes also receive every
        /// UnityEngine.KeyCode name.
        /// </summary>
        private static SettingShape Shape(Type element)
        {
            string type = element.FullName ?? element.Name;
            SettingKind kind = SettingShape.KindOf(type);
            // Key code enums keep their key shape instead of becoming plain enum shapes.
            SettingShape shape = element.IsEnum && kind != SettingKind.KeyCode
                ? SettingShape.Enum(type, Enum.GetNames(element), element.IsDefined(typeof(FlagsAttribute), false))
                : SettingShape.Of(kind, type, TomlTypeConverter.CanConvert(element));
            return (kind == SettingKind.KeyCode || kind == SettingKind.KeyboardShortcut)
                ? shape.WithKeyNames(Enum.GetNames(typeof(UnityEngine.KeyCode))) : shape;
        }

        internal static IReadOnlyList<string> Read(string file, string entry, string version,
            ConfigEditing.NativeEntry native, bool editable)
        {
            Type element = Element(native);
            // Reads at most 129 items, each rendered with the element converter; a null or
            // non-enumerable value yields an empty list.
            string[] values = (native.Entry.BoxedValue as IEnumerable)?.Cast<object>().Take(
                129).Select(value => TomlTypeConverter.ConvertToString(value, element)).ToArray()
                ?? Array.Empty<string>();
            return new ConfigListDocument
            {
                Element = new ConfigEntryDocument
                {
                    File = file, Entry = entry, Version = version, Shape = Shape(element),
                    Editable = editable, Section = native.Entry.Definition.Section,
                    Key = native.Entry.Definition.Key, Attributes = native.Attributes
                }, Values = values
            }.Encode();
        }

        internal static string Serialize(ConfigEditing.NativeEntry native, IReadOnlyList<string> values)
        {
            Type element = Element(native);
            SettingShape shape = Shape(element);
            ConfigListDocument.PackValues(values);
            // Each item must parse against the element shape. Items that need a mod converter pass
            // through, and "0" is accepted for a flags enum even when parsing fails; any other
            // failure throws FormatException before anything is built.
            object[] converted = values.Select(value =>
            {
                ParseResult parsed = ValueCodec.Parse(shape, value);
                if (!parsed.Ok && !parsed.NeedsModConverter &&
                    !(shape.Kind == SettingKind.Enum && shape.IsFlags && value == "0"))
                    throw new FormatException();
                return TomlTypeConverter.ConvertToValue(value, element);
            }).ToArray();
            object list;
            // Rebuilds a container of the entry's exact setting type. The non-array branch relies
            // on Element having confirmed that the type implements IList and has a parameterless
            // constructor.
            if (native.Entry.SettingType.IsArray)
            {
                Array array = Array.CreateInstance(element, converted.Length);
                for (int i = 0; i < converted.Length; i++) array.SetValue(converted[i], i);
                list = array;
            }
            else
            {
                IList target = (IList)Activator.CreateInstance(native.Entry.SettingType);
                foreach (object value in converted) target.Add(value);
                list = target;
            }
            string serialized = TomlTypeConverter.ConvertToString(list, native.Entry.SettingType);
            // The whole rendered list is rejected when its byte length from YamlTransfer.Bytes
            // exceeds 4096, even if every item converted.
            if (YamlTransfer.Bytes(serialized).Length > 4096) throw new FormatException();
            return serialized;
        }
    }
}
