/*
 * Frames remote admin traffic as a format byte and a count byte, then for each part a two-byte
 * little-endian length followed by that many UTF-8 bytes. Requests are refused at encode time when
 * there are more than 64 words or one exceeds 1024 bytes. Replies are cut to 16 lines, with each
 * line clipped to 1024 bytes. Decoding rechecks every bound and throws FormatException on any
 * mismatch, invalid UTF-8 or leftover bytes. Refusal and TextKey map refusal reasons to codes and
 * codes to text keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalraRia.Thing.Commands
{
    /// <summary>The wire format of the remote admin console: a client sends the words it
    /// typed (and nothing else), the server answers with the exact lines its own console
    /// printed. Sharing one encoder keeps the two ends honest with each other.</summary>
    public static class RemoteAdmin
    {
        /// <summary>The registered operation's id.</summary>
        public const string OperationId = "cyribex.thing.admin_command";
        /// <summary>
        /// Written first in every message; Decode rejects any other first byte.
        /// </summary>
        private const byte Format = 1;
        public const int MaxArguments = 64;
        public static readonly Version OperationVersion = new Version(1, 0);
        /// <summary>
        /// Fits the two-byte length prefix and bounds each part on both ends.
        /// </summary>
        public const int MaxArgumentBytes = 1024;
        public const int MaxReplyLines = 16;

        public const string Inactive = "ThingInactive";
        public const string NotAdmin = "NotAdmin";

        /// <summary>
        /// Only action and status results are sent; help, usage and unknown results are not.
        /// </summary>
        public static bool Sendable(ParsedCommand parsed) =>
            parsed is not null && (parsed.Kind == CommandKind.Action || parsed.Kind == CommandKind.Status);

        public static byte[] EncodeRequest(IReadOnlyList<string> args)
        {
            if (args == null || args.Count > MaxArguments)
            {
                throw new ArgumentException("Too many arguments.", nameof(args));
            }
            // The size check runs inside ToList, so an oversized argument throws before anything
            // is written; a null argument is sent as empty.
            return Encode(args.Select(a =>
            {
                byte[] bytes = Encoding.UTF8.GetBytes(a ?? "");
                if (bytes.Length > MaxArgumentBytes)
                {
                    throw new ArgumentException("Argument too long.", nameof(args));
                }
                return bytes;
            }).ToList());
        }

        public static IReadOnlyList<string> DecodeRequest(byte[] bytes)
        {
            IReadOnlyList<string> args = Decode(bytes, MaxArguments);
            // A request must carry at least the verb, whereas a reply may be empty.
            if (args.Count == 0) throw new FormatException("Thing admin command without a verb");
            return args;
        }

        public static byte[] EncodeReply(IEnumerable<string> lines) =>
            Encode((lines ?? Enumerable.Empty<string>()).Take(MaxReplyLines).Select(l =>
            {
                byte[] bytes = Encoding.UTF8.GetBytes(l ?? "");
                // Example: "a" followed by 600 two-byte characters is 1201 bytes. Its first 1024
                // bytes end mid-character, which decodes as a replacement character; that is
                // trimmed, leaving a 1023-byte line.
                if (bytes.Length <= MaxArgumentBytes) return bytes;

                // Clamping the UTF-8 bytes can split a character; dropping the torn tail is what
                // keeps the whole reply decodable rather than failing on its last line.
                string clipped = Encoding.UTF8.GetString(bytes, 0, MaxArgumentBytes).TrimEnd('�');
                return Encoding.UTF8.GetBytes(clipped);
            }).ToList());

        public static IReadOnlyList<string> DecodeReply(byte[] bytes) =>
            Decode(bytes, MaxReplyLines);

        /// <summary>Why a remote command is refused: the product is off, or the caller is
        /// no admin; null when it may run.</summary>
        public static string? Refusal(bool productActive, bool isAdmin)
        {
            // Inactive is checked first, so an inactive product reports Inactive even to a
            // non-admin.
            if (!productActive) return Inactive;
            if (!isAdmin) return NotAdmin;
            return null;
        }

        /// <summary>
        /// Any other code, including null, maps to the generic failure key.
        /// </summary>
        public static string TextKey(string code) => code switch
        {
            Inactive => "refused_product_off",
            NotAdmin => "refused_not_admin",
            _ => "cmd_remote_failed"
        };

        private static byte[] Encode(IReadOnlyList<byte[]> parts)
        {
            using MemoryStream stream = new MemoryStream();
            using BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(Format);
            // Both casts stay in range because callers cap counts at 64 or 16 and parts at 1024
            // bytes.
            writer.Write((byte)parts.Count);
            foreach (byte[] part in parts)
            {
                writer.Write((ushort)part.Length);
                writer.Write(part);
            }
            writer.Flush();
            return stream.ToArray();
        }

        private static IReadOnlyList<string> Decode(byte[] bytes, int maxCount)
        {
            if (bytes == null || bytes.Length < 2 || bytes[0] != Format)
            {
                throw new FormatException("Thing admin command format");
            }
            int count = bytes[1];
            if (count > maxCount) throw new FormatException("Thing admin command count");
            List<string> parts = new List<string>(count);
            int offset = 2;
            // Throws on invalid UTF-8 with an ArgumentException subtype, which is caught below and
            // reported as FormatException.
            UTF8Encoding utf8 = new UTF8Encoding(false, true);
            for (int index = 0; index < count; index++)
            {
                if (offset + 2 > bytes.Length) throw new FormatException("Thing admin command truncated");
                // Little-endian, matching how BinaryWriter writes the ushort.
                int length = bytes[offset] | (bytes[offset + 1] << 8);
                offset += 2;
                if (length > MaxArgumentBytes || offset + length > bytes.Length)
                {
                    throw new FormatException("Thing admin command length");
                }
                try
                {
                    parts.Add(utf8.GetString(bytes, offset, length));
                }
                catch (ArgumentException)
                {
                    throw new FormatException("Thing admin command text");
                }
                offset += length;
            }
            // Bytes left over after the declared parts invalidate the whole message.
            if (offset != bytes.Length) throw new FormatException("Thing admin command trailing bytes");
            return parts;
        }
    }
}
