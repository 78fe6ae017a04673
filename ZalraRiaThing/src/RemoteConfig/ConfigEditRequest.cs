/*
 * Parses a command's argument list into an edit request for remote config files. TryParse
 * dispatches on the lowercased first argument: a bare "set", or "config" followed by a subverb for
 * list values, YAML transfers, single entries or paging through files and entries. Each branch
 * checks the argument count and identifiers, then fills only the properties it uses. Any failure,
 * including an exception while unpacking, returns false with a null request. Writes separates
 * mutating verbs from read-only ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZalraRia.Thing.Communication;

namespace ZalraRia.Thing.RemoteConfig {
    public sealed class ConfigEditRequest {
        public string Verb { get; private set; } = "";
        public string File { get; private set; } = "";
        public string Entry { get; private set; } = "";
        public string Version { get; private set; } = "";
        public int Offset { get; private set; }
        public string Value { get; private set; } = "";
        public string Token { get; private set; } = "";
        public int Total { get; private set; }
        public byte[] Bytes { get; private set; } = Array.Empty<byte>();
        public IReadOnlyList<string> ListValues { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Builds a fresh "set" request that keeps File, Entry and Version but drops Token, Offset,
        /// Total, Bytes and ListValues, so a value can be substituted without touching this
        /// request.
        /// </summary>
        public ConfigEditRequest WithValue(string value) => new ConfigEditRequest {
            Verb = "set", File = File, Entry = Entry, Version = Version, Value = value
        };
        /// <summary>
        /// yaml-open, yaml-read, yaml-cancel, list-get, get and the paging verbs count as
        /// read-only.
        /// </summary>
        public bool Writes => Verb == "list-set" || Verb == "set" ||
            Verb == "yaml-begin" || Verb == "yaml-put" || Verb == "yaml-commit";

        public static bool TryParse(IReadOnlyList<string> args, out ConfigEditRequest request) {
            request = null;
            if (args == null || args.Count == 0) return false;

            // Only the verb is lowercased; files, entries and tokens keep their case.
            string verb = args[0].ToLowerInvariant();
            var parsed = new ConfigEditRequest();
            if (verb == "set") {
                // thing set <file> <entry> <version> <value-piece-1> <value-piece-2...>
                if (args.Count < 5
                    || !MessageEditing.Version(args[1]) || !MessageEditing.Version(args[2])
                    || !MessageEditing.Version(args[3])) return false;
                // The value may be split over several arguments; they are rejoined and
                // base64-decoded with a 4096-byte cap, and any decode failure rejects the request.
                try { parsed.Value = ConfigWire.Unpack(args.Skip(4).ToArray(), 4096); }
                catch { return false; }

                parsed.Verb = "set";
                parsed.File = args[1];
                parsed.Entry = args[2];
                parsed.Version = args[3];
                request = parsed;
                return true;
            }
            // A bare "set" is handled above; "config set" reaches the final else below and is
            // rejected.
            if (verb != "config" || args.Count < 2) return false;
            parsed.Verb = args[1].ToLowerInvariant();
            if (parsed.Verb == "list-get" || parsed.Verb == "list-set") {
                if (args.Count < 4 || !MessageEditing.Version(args[2]) || !MessageEditing.Version(args[3])) return false;
                parsed.File = args[2];
                parsed.Entry = args[3];
                if (parsed.Verb == "list-get") {
                    // list-get takes exactly a file and an entry; list-set adds a version and at
                    // least one packed value argument, so it needs six.
                    if (args.Count != 4) return false;
                } else {
                    if (args.Count < 6 || !MessageEditing.Version(args[4])) return false;
                    parsed.Version = args[4];
                    try { parsed.ListValues = ConfigListDocument.UnpackValues(args.Skip(5).ToArray()); }
                    catch { return false; }
                }
                request = parsed;
                return true;
            }
            if (parsed.Verb.StartsWith("yaml-", StringComparison.Ordinal)) {
                if (args.Count < 3 || !MessageEditing.Version(args[2])) return false;
                // For every yaml- verb the third argument is the transfer token; yaml-open also
                // uses it as the file name.
                parsed.Token = args[2];
                switch (parsed.Verb) {
                    case "yaml-open":
                        if (args.Count != 3) return false;
                        parsed.File = args[2]; break;
                    // Offsets and totals parse with NumberStyles.None, so signs, spaces and
                    // separators are refused, and they must lie between 0 and
                    // YamlTransfer.MaxBytes inclusive.
                    case "yaml-read":
                        if (args.Count != 4 || !int.TryParse(args[3],
                            NumberStyles.None, CultureInfo.InvariantCulture, out int offset)
                            || offset < 0 || offset > YamlTransfer.MaxBytes) return false;
                        parsed.Offset = offset; break;
                    case "yaml-begin":
                        if (args.Count != 5 || !int.TryParse(args[3], NumberStyles.None,
                            CultureInfo.InvariantCulture, out int total) || total < 0 || total > YamlTransfer.MaxBytes
                            || !MessageEditing.Version(args[4])) return false;
                        parsed.Total = total; parsed.Version = args[4]; break;
                    case "yaml-put":
                        if (args.Count < 5 || !int.TryParse(args[3], NumberStyles.None,
                            CultureInfo.InvariantCulture, out int put) || put < 0 || put > YamlTransfer.MaxBytes) return false;
                        try { parsed.Bytes = YamlTransfer.Unpack(args.Skip(4).ToArray()); } catch { return false; }
                        if (parsed.Bytes.Length == 0) return false;
                        parsed.Offset = put;
                        break;
                    case "yaml-cancel":
                    case "yaml-commit":
                        if (args.Count != 3) return false; break;
                    default: return false;
                }
                request = parsed;
                return true;
            }
            if (parsed.Verb == "list") {
                if (args.Count != 2 && args.Count != 3) return false;
            } else if (parsed.Verb == "entries") {
                // && binds tighter than ||, so a count other than 3 or 4 is rejected before
                // args[2] is read, and otherwise an invalid file name is rejected.
                if (args.Count != 3 && args.Count != 4 || !MessageEditing.Version(args[2])) return false;
                parsed.File = args[2];
            } else if (parsed.Verb == "get") {
                if (args.Count != 4 || !MessageEditing.Version(args[2]) || !MessageEditing.Version(args[3])) return false;
                // get returns here, so it never reaches the optional offset parsing below.
                parsed.File = args[2]; parsed.Entry = args[3]; request = parsed; return true;
            } else return false;

            // The optional page offset follows the verb for list and the file for entries: "config
            // list 20" gives Offset 20, while "config entries a.cfg" gives 0.
            int offsetIndex = parsed.Verb == "list" ? 2 : 3;
            if (args.Count > offsetIndex && (!int.TryParse(args[offsetIndex], NumberStyles.None,
                    CultureInfo.InvariantCulture, out int parsedOffset) || parsedOffset < 0 || parsedOffset >= UI.ThingUiPage.MaxTotal))
                return false;
            // The TryParse above has already accepted these digits, so this parse cannot fail.
            parsed.Offset = args.Count > offsetIndex ? int.Parse(args[offsetIndex], CultureInfo.InvariantCulture) : 0;
            request = parsed;
            return true;
        }
    }
}
