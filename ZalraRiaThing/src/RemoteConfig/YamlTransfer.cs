/*
 * Moves a YAML file in pieces. First comes a header line carrying a token, a version and a byte
 * count. Each chunk message then holds a line with the token and offset, followed by bytes packed
 * through ConfigWire. TryHeader and TryChunk check that framing on receipt. YamlUpload assembles
 * the chunks strictly in order into a fixed-size buffer, and Take checks the whole against the
 * expected hash once before decoding it as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Thing.Communication;

namespace ZalraRia.Thing.RemoteConfig
{
    public static class YamlTransfer
    {
        public const int MaxBytes = 1_048_576;
        public const int ChunkBytes = 6_144;

        public static IReadOnlyList<string> Pack(byte[] bytes) => ConfigWire.Pack(bytes);
        public static byte[] Unpack(IReadOnlyList<string> parts) => ConfigWire.UnpackBytes(parts, ChunkBytes);
        public static string Text(byte[] bytes) => ConfigWire.Utf8.GetString(bytes);
        public static byte[] Bytes(string text) => ConfigWire.Utf8.GetBytes(text);

        public static IReadOnlyList<string> Header(string token, string version, int total) =>
            new[] { "THING_YAML\t" + token + "\t" + version + "\t" + total.ToString(CultureInfo.InvariantCulture) };

        public static bool TryHeader(IReadOnlyList<string> lines, out string token, out string version, out int total)
        {
            token = version = "";
            total = 0;
            if (lines.Count != 1) return false;
            var part = lines[0].Split('\t');
            // Token and version must both pass MessageEditing.Version, and the total must be a
            // plain integer from 0 to MaxBytes.
            if (part.Length != 4 || part[0] != "THING_YAML" || !MessageEditing.Version(part[1])
                || !MessageEditing.Version(part[2]) || !int.TryParse(part[3], NumberStyles.None, CultureInfo.InvariantCulture, out total)
                || total < 0 || total > MaxBytes) return false;
            token = part[1];
            version = part[2];
            return true;
        }

        public static IReadOnlyList<string> Chunk(string token, int offset, byte[] bytes) =>
            new[] { "THING_YAML_CHUNK\t" + token + "\t" + offset.ToString(CultureInfo.InvariantCulture) }.Concat(Pack(bytes)).ToArray();

        public static bool TryChunk(IReadOnlyList<string> lines, string token, int offset, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            // The first line must match the expected token and offset exactly, so a chunk from
            // another transfer or position is refused. A message may have 2 to 16 lines.
            if (lines.Count < 2 || lines.Count > 16 || lines[0] != "THING_YAML_CHUNK\t" + token + "\t" + offset.ToString(CultureInfo.InvariantCulture)) return false;
            // Any exception from unpacking is reported as a rejected chunk rather than thrown.
            try { bytes = Unpack(lines.Skip(1).ToArray()); return true; } catch { return false; }
        }
    }

    public sealed class YamlUpload
    {
        byte[] bytes;
        readonly string hash;
        public int Received { get; private set; }
        public int Length { get; }

        public YamlUpload(int length, string hash)
        {
            if (length < 0 || length > YamlTransfer.MaxBytes || !MessageEditing.Version(hash))
                throw new ArgumentException();
            bytes = new byte[length];
            Length = length;
            this.hash = hash;
        }

        public bool Append(int offset, byte[] chunk)
        {
            // Offset must equal the bytes received so far, so chunks arrive in order with no gap
            // or overlap, and a chunk may not run past the declared length. After Take the buffer
            // is null, so every later append fails.
            if (bytes == null || chunk == null || chunk.Length == 0 || chunk.Length > YamlTransfer.ChunkBytes
                || offset != Received || chunk.Length > Length - Received) return false;
            Buffer.BlockCopy(chunk, 0, bytes, Received, chunk.Length);
            Received += chunk.Length;
            return true;
        }

        public bool Take(out string text)
        {
            text = "";
            var value = bytes;
            bytes = null;
            // The buffer is released before the checks, so Take succeeds at most once. An
            // incomplete upload or a hash mismatch also uses up the upload.
            if (value == null || Received != Length || !FileVersion.Matches(hash, value)) return false;
            try { text = YamlTransfer.Text(value); return true; } catch { return false; }
        }
    }
}
