/*
 * Holds the shared text framing for config messages: bytes are base64-encoded and cut into
 * 700-character lines, then read back from at most 15 such lines under a byte cap. WriteEcho and
 * TryWriteEcho frame a written value behind a tab-separated "THING_CONFIG_WRITE" header that
 * carries its version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalraRia.Thing.Communication;

namespace ZalraRia.Thing.RemoteConfig {
    public static class ConfigWire {
        public const string Marker = "THING_CONFIG_ENTRY";
        public const int MaxDocumentBytes = 7168;
        /// <summary>
        /// Decoding invalid UTF-8 throws instead of substituting characters, so callers treat it as
        /// a malformed message.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 =
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        public static IReadOnlyList<string> PackValue(string value) =>
            Pack(Utf8.GetBytes(value ?? ""));
        public static IReadOnlyList<string> WriteEcho(string version, string value) {
            if (!MessageEditing.Version(version) || Utf8.GetByteCount(value) > 4096)
                throw new FormatException();
            return new[] { "THING_CONFIG_WRITE\t" + version }.Concat(PackValue(value)).ToArray();
        }
        public static bool TryWriteEcho(IReadOnlyList<string> lines, out string version, out string value) {
            version = value = "";
            if (lines == null || lines.Count < 2 || lines.Count > 16) return false;
            string[] header = lines[0].Split('\t');
            if (header.Length != 2 || header[0] != "THING_CONFIG_WRITE" || !MessageEditing.Version(header[1]))
                return false;
            try { value = Unpack(lines.Skip(1).ToArray(),
                    4096); version = header[1]; return true; }
            catch { return false; }
        }
        internal static IReadOnlyList<string> Pack(byte[] bytes) {
            string encoded = Convert.ToBase64String(bytes);
            var lines = new List<string>();
            for (int i = 0; i < encoded.Length; i += 700)
                lines.Add(encoded.Substring(i, Math.Min(700, encoded.Length - i)));
            // Empty input still yields one empty line, which UnpackBytes accepts and decodes to
            // zero bytes.
            if (lines.Count == 0) lines.Add("");
            return lines;
        }
        internal static string Unpack(IReadOnlyList<string> parts, int max) =>
            Utf8.GetString(UnpackBytes(parts, max));
        internal static byte[] UnpackBytes(IReadOnlyList<string> parts, int max) {
            // Fifteen chunks of 700 characters allow 10500 base64 characters, at most 7875 bytes,
            // before the max argument applies.
            if (parts.Count < 1 || parts.Count > 15
                || parts.Any(p => p == null || p.Length > 700)) throw new FormatException();
            byte[] bytes = Convert.FromBase64String(string.Concat(parts));
            // The cap is checked only after the whole string is decoded.
            if (bytes.Length > max) throw new FormatException();
            return bytes;
        }
    }
}
