/*
 * Describes one config entry for a remote editor and serializes it to a short list of text lines.
 * Encode writes a format byte, the identity and text fields, the setting shape and the display
 * attributes with BinaryWriter, then base64-chunks the bytes behind ConfigWire.Marker. TryDecode
 * reads the same fields in the same order and rebuilds the shape from them. A field added on one
 * side has to go in at the same position on the other, or every later read shifts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalraRia.Thing.Communication;
using ZalraRia.Thing.ConfigEditing.Attributes;
using ZalraRia.Thing.ConfigEditing.Editors;

namespace ZalraRia.Thing.RemoteConfig {
    public sealed class ConfigEntryDocument {
        public string File = "", Entry = "", Version = "", Section = "", Key = "", Description = "";
        public SettingShape Shape = SettingShape.String();
        public EntryAttributes Attributes = AttributeReader.Read(Array.Empty<TagObject>());
        public string Current = "", Default = "", Reason = "", Effective = "";
        public bool Editable;

        public IReadOnlyList<string> Encode() {
            // File, Entry and Version must pass MessageEditing.Version before anything is written,
            // the same check TryDecode applies when reading.
            if (!MessageEditing.Version(File) || !MessageEditing.Version(Entry) || !MessageEditing.Version(Version))
                throw new FormatException("Invalid config document identity.");
            using var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer, ConfigWire.Utf8, true)) {
                writer.Write((byte)1);
                foreach (string text in new[] {
                    File, Entry, Version, Section, Key, Description, Current, Default, Reason, Effective })
                    writer.Write(text);
                writer.Write(Editable);
                writer.Write((int)Shape.Kind);
                writer.Write(Shape.TypeName);
                writer.Write(Shape.HasConverter);
                writer.Write(Shape.IsFlags);
                writer.Write(Shape.HasRange);
                writer.Write(Shape.RangeMin);
                writer.Write(Shape.RangeMax);
                WriteList(writer, Shape.EnumNames);
                WriteList(writer, Shape.AcceptableList);
                WriteList(writer, Shape.KeyNames);
                writer.Write(Attributes.RequiresRestart);
                writer.Write(Attributes.Multiline);
                // A null separator or unit is written as an empty string, and TryDecode turns
                // empty back into null, so an empty value and a missing one cannot be told apart.
                writer.Write(Attributes.ListSeparator ?? "");
                writer.Write(Attributes.Unit ?? "");
                // Step is written as a presence flag plus a value, 0 when absent, so the layout
                // stays the same either way; ShowRangeAsPercent has no flag and null becomes
                // false.
                writer.Write(Attributes.Step.HasValue);
                writer.Write(Attributes.Step ?? 0d);
                writer.Write(Attributes.ShowRangeAsPercent ?? false);
            }
            // At the 7168-byte limit the base64 text is 9560 characters, which Pack cuts into 14
            // chunks of 700, so with the marker the output stays within the 16 lines TryDecode
            // accepts.
            if (buffer.Length > ConfigWire.MaxDocumentBytes)
                throw new FormatException("Config metadata exceeds one bounded frame.");
            return new[] { ConfigWire.Marker }.Concat(ConfigWire.Pack(buffer.ToArray())).ToArray();
        }
        private static void WriteList(BinaryWriter writer, IReadOnlyList<string> list) {
            // More than 512 items throws here and in ReadList; a null list is written as count -1,
            // so it decodes as null rather than empty.
            if (list != null && list.Count > 512) throw new FormatException("Too many metadata choices.");
            writer.Write(list != null ? list.Count : -1);
            if (list != null) foreach (string item in list) writer.Write(item);
        }
        private static string[] ReadList(BinaryReader reader) {
            int count = reader.ReadInt32();
            if (count == -1) return null;
            if (count < 0 || count > 512) throw new FormatException();
            var values = new string[count];
            for (int i = 0; i < count; i++) values[i] = reader.ReadString();
            return values;
        }
        public static bool TryDecode(IReadOnlyList<string> lines, out ConfigEntryDocument document) {
            document = null;
            // A valid document is the marker followed by 1 to 15 base64 chunks.
            if (lines == null || lines.Count < 2 || lines.Count > 16
                || lines[0] != ConfigWire.Marker) return false;
            // Truncated data, bad base64, invalid UTF-8 or an oversized payload all throw inside
            // this block and become false.
            try {
            using var buffer = new MemoryStream(ConfigWire.UnpackBytes(
                lines.Skip(1).ToArray(), ConfigWire.MaxDocumentBytes));
            using var reader = new BinaryReader(buffer, ConfigWire.Utf8);
            if (reader.ReadByte() != 1) return false;
            var result = new ConfigEntryDocument {
                File = reader.ReadString(), Entry = reader.ReadString(), Version = reader.ReadString(),
                Section = reader.ReadString(), Key = reader.ReadString(), Description = reader.ReadString(),
                Current = reader.ReadString(), Default = reader.ReadString(), Reason = reader.ReadString(),
                Effective = reader.ReadString(), Editable = reader.ReadBoolean()
            };
            // Current and Default are capped at 4096 UTF-16 characters here, not bytes.
            if (!MessageEditing.Version(result.File) || !MessageEditing.Version(result.Entry)
                || !MessageEditing.Version(result.Version) || result.Current.Length > 4096
                || result.Default.Length > 4096) return false;
            var kind = (SettingKind)reader.ReadInt32();
            if (!Enum.IsDefined(typeof(SettingKind), kind)) return false;
            string typeName = reader.ReadString();
            bool converter = reader.ReadBoolean();
            bool flags = reader.ReadBoolean();
            bool hasRange = reader.ReadBoolean();
            double min = reader.ReadDouble(), max = reader.ReadDouble();
            string[] names = ReadList(reader), acceptable = ReadList(reader), keys = ReadList(reader);
            // Enum shapes use the names list and the flags flag and ignore the converter flag;
            // other kinds ignore names and flags. A missing names list becomes an empty one.
            result.Shape = kind == SettingKind.Enum
                ? SettingShape.Enum(typeName, names ?? Array.Empty<string>(), flags)
                : SettingShape.Of(kind, typeName, converter);
            // Range, acceptable list and key names are added to the base shape only when present;
            // a range with a NaN or infinite bound rejects the document.
            if (hasRange) {
                if (double.IsNaN(min) || double.IsInfinity(min)
                    || double.IsNaN(max) || double.IsInfinity(max)) return false;
                result.Shape = result.Shape.WithRange(min, max);
            }
            if (acceptable != null) result.Shape = result.Shape.WithList(acceptable);
            if (keys != null) result.Shape = result.Shape.WithKeyNames(keys);
            result.Attributes.RequiresRestart = reader.ReadBoolean();
            result.Attributes.Multiline = reader.ReadBoolean();
            string separator = reader.ReadString();
            result.Attributes.ListSeparator = separator.Length == 0 ? null : separator;
            string unit = reader.ReadString();
            result.Attributes.Unit = unit.Length == 0 ? null : unit;
            bool hasStep = reader.ReadBoolean();
            // The step value is read even when hasStep is false, to keep the reader aligned; only
            // a positive finite step is accepted.
            double step = reader.ReadDouble();
            if (hasStep) {
                if (double.IsNaN(step) || double.IsInfinity(step) || step <= 0) return false;
                result.Attributes.Step = step;
            }
            result.Attributes.ShowRangeAsPercent = reader.ReadBoolean();
            // Trailing bytes after the last field also reject the document.
            if (buffer.Position != buffer.Length) return false;
            document = result;
            return true;
            } catch { return false; }
        }
    }
}
