/*
 * Parses the words of a regeneration command, verb first, into one of three shapes. The bare verb
 * is the kinds listing at offset 0; a named listing takes an explicit offset; a dry-run switch
 * names one kind and carries a version string. Mode and kind words are compared case-sensitively.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Thing.Communication;

namespace ZalraRia.Thing.Commands
{
    /// <summary>A parsed <c>regeneration</c> command: a listing with its offset, or a dry-run
    /// switch for one kind.</summary>
    public sealed class RegenerationRequest
    {
        public const string Nature = "nature";

        private RegenerationRequest(string mode, string kind = "", int offset = 0, bool enabled = false, string version = "")
        {
            Mode = mode;
            Kind = kind;
            Offset = offset;
            Enabled = enabled;
            Version = version;
        }

        public string Mode { get; }
        public string Kind { get; }
        public int Offset { get; }
        public bool Enabled { get; }
        public string Version { get; }

        public static IReadOnlyList<string> Kinds { get; } = Array.AsReadOnly(new[]
        {
            "FullReset", "Chests", "MudPiles", "FrostCaveCrystals", "BlackCores", "Morkhalla", "Hole",
            "AncientArmor", "Obsidian", "Flametal", "Ice", "Queen", "CampSpawners", "DungeonSpawners"
        });

        /// <summary>
        /// Exact match against Kinds, so "chests" is refused where "Chests" is accepted.
        /// </summary>
        public static bool KnownKind(string text) => Kinds.Contains(text);

        public static bool TryParse(IReadOnlyList<string> args, out RegenerationRequest request)
        {
            request = null;
            if (args.Count == 1)
            {
                request = new RegenerationRequest("kinds");
                return true;
            }

            // A named listing needs its offset: "regeneration due" has two words and returns
            // false, while "regeneration due 0" succeeds.
            bool listing = args.Count == 3
                && (args[1] == "kinds" || args[1] == "actions" || args[1] == "due"
                    || args[1] == "nearest" || args[1] == Nature);
            // Plain digits only, from 0 to 9999.
            if (listing && int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out int offset)
                && offset >= 0 && offset < 10000)
            {
                request = new RegenerationRequest(args[1], offset: offset);
                return true;
            }

            // The version word must pass MessageEditing.Version and is kept as typed.
            if (args.Count == 5 && args[1] == "dryrun" && KnownKind(args[2])
                && (args[3] == "on" || args[3] == "off")
                && MessageEditing.Version(args[4]))
            {
                request = new RegenerationRequest("dryrun", args[2], enabled: args[3] == "on", version: args[4]);
                return true;
            }
            return false;
        }
    }
}
