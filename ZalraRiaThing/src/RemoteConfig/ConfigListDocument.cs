/*
 * Carries a list-valued setting: the entry metadata for its element plus the current values, and
 * packs value lists on their own for list-set requests. Values are written as a count and
 * length-prefixed strings, and limits on item count, item size and total size are checked both
 * when writing and when reading. Encode nests the element's encoded lines inside its own payload
 * behind "THING_CONFIG_LIST", and TryDecode hands those lines back to
 * ConfigEntryDocument.TryDecode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalraRia.Thing.RemoteConfig {
    public sealed class ConfigListDocument {
        public ConfigEntryDocument Element = new ConfigEntryDocument();
        public IReadOnlyList<string> Values = Array.Empty<string>();

        public const int MaxItems = 128;
        /// <summary>
        /// The per-item limit is in UTF-8 bytes; MaxValuesBytes caps the whole serialized list,
        /// including the count and length prefixes.
        /// </summary>
        public const int MaxValueBytes = 1024;
        public const int MaxValuesBytes = 4096;

        public static IReadOnlyList<string> PackValues(IReadOnlyList<string> values) =>
            ConfigWire.Pack(ValueBytes(values));
        private static byte[] ValueBytes(IReadOnlyList<string> values) {
            using var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer, ConfigWire.Utf8, true)) WriteValues(writer, values);
            if (buffer.Length > MaxValuesBytes) throw new FormatException();
            return buffer.ToArray();
        }
        private static void WriteValues(BinaryWriter writer, IReadOnlyList<string> values) {
            if (values.Count > MaxItems) throw new FormatException();
            writer.Write(values.Count);
            foreach (string item in values) {
                // A null item is rejected with the same FormatException as an oversized one.
                if (item == null || ConfigWire.Utf8.GetByteCount(item) > MaxValueBytes) throw new FormatException();
                writer.Write(item);
            }
        }
        private static IReadOnlyList<string> ReadValues(BinaryReader reader) {
            int count = reader.ReadInt32();
            if (count < 0 || count > MaxItems) throw new FormatException();
            var values = new string[count];
            for (int i = 0; i < count; i++) {
                values[i] = reader.ReadString();
                if (ConfigWire.Utf8.GetByteCount(values[i]) > MaxValueBytes) throw new FormatException();
            }
            // Serializing the decoded values again checks the total exactly as the writer does, so
            // any list accepted here can be packed again.
            if (ValueBytes(values).Length > MaxValuesBytes) throw new FormatException();
            return values;
        }
        public static IReadOnlyList<string> UnpackValues(IReadOnlyList<string> chunks) {
            // Exceptions propagate from here; ConfigEditRequest.TryParse catches them.
            using var buffer = new MemoryStream(ConfigWire.UnpackBytes(chunks, MaxValuesBytes));
            using var reader = new BinaryReader(buffer, ConfigWire.Utf8);
            IReadOnlyList<string> values = ReadValues(reader);
            if (buffer.Position != buffer.Length) throw new FormatException();
            return values;
        }

        public IReadOnlyList<string> Encode() {
            using var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer, ConfigWire.Utf8, true)) {
                writer.Write((byte)1);
                // The element's lines are already base64 text and get base64-encoded again inside
                // this payload, so the element takes about a third more room here while sharing
                // the same MaxDocumentBytes limit.
                IReadOnlyList<string> element = Element.Encode();
                writer.Write(element.Count);
                foreach (string line in element) writer.Write(line);
                WriteValues(writer, Values);
            }
            if (buffer.Length > ConfigWire.MaxDocumentBytes) throw new FormatException();
            return new[] { "THING_CONFIG_LIST" }.Concat(ConfigWire.Pack(buffer.ToArray())).ToArray();
        }

        public static bool TryDecode(IReadOnlyList<string> lines, out ConfigListDocument document) {
            document = null;
            if (lines.Count < 2 || lines.Count > 16 || lines[0] != "THING_CONFIG_LIST") return false;
            try {
                using var buffer = new MemoryStream(ConfigWire.UnpackBytes(lines.Skip(1).ToArray(), ConfigWire.MaxDocumentBytes));
                using var reader = new BinaryReader(buffer, ConfigWire.Utf8);
                if (reader.ReadByte() != 1) return false;
                int count = reader.ReadInt32();
                // The nested element must have between 2 and 16 lines, the same bounds
                // ConfigEntryDocument.TryDecode enforces.
                if (count < 2 || count > 16) return false;
                string[] element = new string[count];
                for (int i = 0; i < count; i++) element[i] = reader.ReadString();
                if (!ConfigEntryDocument.TryDecode(element, out ConfigEntryDocument item)) return false;
                IReadOnlyList<string> values = ReadValues(reader);
                if (buffer.Position != buffer.Length) return false;
                document = new ConfigListDocument { Element = item, Values = values };
                return true;
            } catch { return false; }
        }
    }
}
