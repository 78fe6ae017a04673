/*
 * Turns the words typed after the thing command into a ParsedCommand, and reports malformed input
 * as a usage result instead of throwing. The Usage table is both the set of known verbs and the
 * source of each verb's usage line. Parse cleans the words first, then handles the verbs outside
 * the table: help, status, ui-read and the saytop alias. For every other verb it looks up the
 * action and checks the remaining words in that verb's own branch. Config, set, motd and announce
 * hand the raw argument list, not the cleaned words, to their own request parsers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Communication;
using ZalraRia.Thing.Moderation;
using ZalraRia.Thing.RemoteConfig;
using ZalraRia.Thing.UI;
using ZalraRia.Thing.WorldAdmin;
using TimeSpan = System.TimeSpan;

namespace ZalraRia.Thing.Commands
{
    public static class CommandParser
    {
        public const string Name = "thing";

        /// <summary>
        /// Keyed by the lower-case verb; Parse lowercases the first word before the lookup, so a
        /// verb matches in any case. A verb added here without its own switch branch falls to the
        /// default branch, which accepts it only with no further words.
        /// </summary>
        private static readonly Dictionary<string, string> Usage = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["kick"] = "thing kick <player> [reason]",
            ["ban"] = "thing ban <player> [reason]",
            ["tempban"] = "thing tempban <player> <duration: 90m, 24h, 3d> [reason]",
            ["unban"] = "thing unban <platform id>",
            ["warn"] = "thing warn <player> <reason>",
            ["mute"] = "thing mute <player> [duration: 30m, 24h, 7d | forever] [reason]",
            ["unmute"] = "thing unmute <player|platform id>",
            ["freeze"] = "thing freeze <player>",
            ["unfreeze"] = "thing unfreeze <player>",
            ["goto"] = "thing goto <player|platform id>",
            ["bring"] = "thing bring <player|platform id>",
            ["say"] = "thing say <text>",
            ["shutdown"] = "thing shutdown <minutes 1 to 120>",
            ["cancelshutdown"] = "thing cancelshutdown",
            ["save"] = "thing save",
            ["motd"] = "thing motd get | set <source hash> <text> | clear <source hash>",
            ["announce"] = "thing announce list [offset] | get <index> | "
                + "add <hash> <minutes> <text> | set <hash> <index> <minutes> <text> | "
                + "remove <hash> <index> | clear <hash>",
            ["seed"] = "thing seed",
            ["regeneration"] = "thing regeneration [kinds|actions|due|nearest|nature <offset>] | "
                + "dryrun <kind> <on|off> <hash>",
            ["regenerate"] = "thing regenerate <kind|nature> (nature: felled trees and bushes come back around you)",
            ["resetdungeons"] = "thing resetdungeons [nearest] (default: all due dungeons)",
            ["resetresources"] = "thing resetresources "
                + "(all due dungeon resources, and mined rocks, ore and picked stones around you)",
            ["time"] = "thing time <HH:mm|midnight|sunrise|noon|sunset> [freeze]",
            ["resumetime"] = "thing resumetime",
            ["permitted"] = "thing permitted [offset 0 to 9999]",
            ["permit"] = "thing permit <platform id>",
            ["unpermit"] = "thing unpermit <platform id>",
            ["admins"] = "thing admins [offset 0 to 9999]",
            ["admin"] = "thing admin <add|remove> <platform id>",
            ["grant"] = "thing grant self | self remove | get <platform id> | "
                + "<platform id> add|remove | <platform id> <world|spawn|teleport|freeze|inventory|ward|subadmin> <on|off>",
            ["config"] = "thing config list [offset] | entries <file id> [offset] | get <file id> <entry id>",
            ["set"] = "thing set <file id> <entry id> <version> <encoded value chunks>"
        };

        /// <summary>
        /// Copied from the Usage keys once; help, status, ui-read and saytop are not keys, so they
        /// are not listed.
        /// </summary>
        public static IReadOnlyList<string> ConsoleVerbs { get; } =
            System.Array.AsReadOnly(Usage.Keys.ToArray());

        /// <summary>Malformed commands come back as ordinary usage results.</summary>
        public static ParsedCommand Parse(IReadOnlyList<string> args)
        {
            // Null args count as empty, blank entries are dropped and the rest trimmed, so " kick
            // ", "", "bob" becomes kick, bob.
            List<string> words = (args ?? Array.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
            if (words.Count == 0)
            {
                return new ParsedCommand(CommandKind.Help, ThingAction.ListPlayers);
            }

            string verb = words[0].ToLowerInvariant();
            // Saytop is parsed as say, with topLeft kept so the result carries the flag and a
            // usage reply shows the saytop form.
            bool topLeft = verb == "saytop";
            if (topLeft)
            {
                verb = "say";
            }

            if (verb == "help")
            {
                return new ParsedCommand(CommandKind.Help, ThingAction.ListPlayers);
            }
            if (verb == "status")
            {
                return new ParsedCommand(CommandKind.Status, ThingAction.ListPlayers);
            }
            if (verb == "ui-read")
            {
                // Needs exactly a page word accepted by ThingUiPage.AdminReadPage and plain digits
                // below ThingUiPage.MaxTotal; NumberStyles.None rejects signs and spaces. A valid
                // request yields the same result as status, carrying neither page nor offset.
                return words.Count == 3 && ThingUiPage.AdminReadPage(words[1])
                    && int.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out int readOffset)
                    && readOffset >= 0 && readOffset < ThingUiPage.MaxTotal
                    ? new ParsedCommand(CommandKind.Status, ThingAction.ListPlayers)
                    : new ParsedCommand(CommandKind.Usage, ThingAction.ListPlayers, "",
                        "thing ui-read <players|permitted|admins|grants|moderation|audit> <offset>");
            }
            // Unknown verbs report the first word as typed, before lowercasing.
            if (!Usage.ContainsKey(verb))
            {
                return new ParsedCommand(CommandKind.Unknown, ThingAction.ListPlayers, "", words[0]);
            }

            // Only verbs present in Usage reach this lookup; config and set replace this action
            // below.
            ThingAction action = ActionCatalog.FromVerb(verb).Action;
            List<string> rest = words.Skip(1).ToList();
            ParsedCommand Usage_() => new ParsedCommand(
                CommandKind.Usage, action, "", topLeft ? "thing saytop <text>" : Usage[verb]);

            // Verbs that carry more than words keep their own raw argument text, because
            // re-joining the split pieces would silently drop what quotes kept together.
            switch (verb)
            {
                // The action comes from the parsed edit's Writes flag rather than from the catalog
                // action.
                case "config" or "set":
                    return ConfigEditRequest.TryParse(args, out ConfigEditRequest edit)
                        ? new ParsedCommand(CommandKind.Action,
                            edit.Writes ? ThingAction.RemoteConfigWrite : ThingAction.RemoteConfigRead,
                            configFile: edit)
                        : Usage_();

                // The whole cleaned word list is passed, verb included, so RegenerationRequest
                // counts the verb as its first word.
                case "regeneration":
                    return RegenerationRequest.TryParse(words, out RegenerationRequest regeneration)
                        ? new ParsedCommand(CommandKind.Action, action,
                            regeneration: regeneration)
                        : Usage_();

                case "resetdungeons":
                    // No words means every due dungeon; the only argument accepted is nearest in
                    // any case, stored in lower case.
                    if (rest.Count == 0) return new ParsedCommand(CommandKind.Action, action);
                    return rest.Count == 1 && rest[0].Equals("nearest", StringComparison.OrdinalIgnoreCase)
                        ? new ParsedCommand(CommandKind.Action, action, target: "nearest")
                        : Usage_();

                case "regenerate":
                    // Kind names and nature are compared case-sensitively, and the word is passed
                    // on as typed.
                    return rest.Count == 1
                        && (RegenerationRequest.KnownKind(rest[0]) || rest[0] == RegenerationRequest.Nature)
                        ? new ParsedCommand(CommandKind.Action, action, target: rest[0])
                        : Usage_();

                case "motd" or "announce":
                    return MessageEditing.TryParse(args, out MessageEditRequest messageEdit)
                        ? new ParsedCommand(CommandKind.Action, action, message: messageEdit)
                        : Usage_();

                case "admins" or "permitted":
                    if (rest.Count == 0) return new ParsedCommand(CommandKind.Action, action);
                    // The listing offset travels in the minutes field: "admins 25" gives minutes
                    // 25, while "admins -1" fails to parse and gives usage.
                    return rest.Count == 1 && int.TryParse(rest[0], NumberStyles.None,
                        CultureInfo.InvariantCulture, out int permittedOffset)
                        && permittedOffset >= 0 && permittedOffset < 10000
                        ? new ParsedCommand(CommandKind.Action, action, minutes: permittedOffset)
                        : Usage_();

                case "permit" or "unpermit":
                    return rest.Count == 1 && GameListIdentity.Valid(rest[0])
                        ? new ParsedCommand(CommandKind.Action, action, target: rest[0])
                        : Usage_();

                case "admin":
                    // The operation is lowercased into text and the id becomes the target.
                    return rest.Count == 2
                        && (rest[0].Equals("add", StringComparison.OrdinalIgnoreCase)
                            || rest[0].Equals("remove", StringComparison.OrdinalIgnoreCase))
                        && GameListIdentity.Valid(rest[1])
                        ? new ParsedCommand(CommandKind.Action, action, target: rest[1], text: rest[0].ToLowerInvariant())
                        : Usage_();

                // The shapes are tried in order and the first match wins: the self forms, then
                // get, then an id with add or remove, then an id with a permission and on or off.
                // Handlers tell them apart by target and text: empty target with text self, target
                // self with text remove, or text such as "world on".
                case "grant":
                    if (rest.Count == 1 && rest[0].Equals("self", StringComparison.OrdinalIgnoreCase))
                    {
                        return new ParsedCommand(CommandKind.Action, action, target: "", text: "self");
                    }
                    if (rest.Count == 2 && rest[0].Equals("self", StringComparison.OrdinalIgnoreCase)
                        && rest[1].Equals("remove", StringComparison.OrdinalIgnoreCase))
                    {
                        return new ParsedCommand(CommandKind.Action, action, target: "self", text: "remove");
                    }
                    // AdminPermissions.TryBit only checks the permission name; the bit is
                    // discarded and the name is passed on as text.
                    if (rest.Count == 3 && rest[0].Equals("self", StringComparison.OrdinalIgnoreCase)
                        && AdminPermissions.TryBit(rest[1], out _)
                        && (rest[2].Equals("on", StringComparison.OrdinalIgnoreCase)
                            || rest[2].Equals("off", StringComparison.OrdinalIgnoreCase)))
                    {
                        return new ParsedCommand(CommandKind.Action, action, target: "self",
                            text: rest[1].ToLowerInvariant() + " " + rest[2].ToLowerInvariant());
                    }
                    if (rest.Count == 2 && rest[0].Equals("get", StringComparison.OrdinalIgnoreCase)
                        && GameListIdentity.Valid(rest[1]))
                    {
                        return new ParsedCommand(CommandKind.Action, action, target: rest[1], text: "get");
                    }
                    if (rest.Count == 2 && GameListIdentity.Valid(rest[0])
                        && (rest[1].Equals("add", StringComparison.OrdinalIgnoreCase)
                            || rest[1].Equals("remove", StringComparison.OrdinalIgnoreCase)))
                    {
                        return new ParsedCommand(CommandKind.Action, action, target: rest[0],
                            text: rest[1].ToLowerInvariant());
                    }
                    if (rest.Count == 3 && GameListIdentity.Valid(rest[0])
                        && AdminPermissions.TryBit(rest[1], out _)
                        && (rest[2].Equals("on", StringComparison.OrdinalIgnoreCase)
                            || rest[2].Equals("off", StringComparison.OrdinalIgnoreCase)))
                    {
                        return new ParsedCommand(CommandKind.Action, action, target: rest[0],
                            text: rest[1].ToLowerInvariant() + " " + rest[2].ToLowerInvariant());
                    }
                    return Usage_();

                case "time":
                    // The time word must satisfy TimeOfDay.Parse but is passed on as typed; freeze
                    // is set only when the second word is present.
                    if (rest.Count >= 1 && rest.Count <= 2 && TimeOfDay.Parse(rest[0]) is not null
                        && (rest.Count == 1 || rest[1].Equals("freeze", StringComparison.OrdinalIgnoreCase)))
                    {
                        return new ParsedCommand(CommandKind.Action, action, target: "", text: rest[0], freeze: rest.Count == 2);
                    }
                    return Usage_();

                case "ban" or "kick":
                    // The reason is the remaining words rejoined by single spaces, or an empty
                    // string when there are none.
                    return rest.Count >= 1
                        ? new ParsedCommand(CommandKind.Action, action, target: rest[0], text: Extra(1))
                        : Usage_();

                case "freeze" or "goto" or "unfreeze" or "bring":
                    // Only a length of at most 160 characters and the absence of NUL, CR and LF
                    // are checked here.
                    return rest.Count == 1 && rest[0].Length <= 160 && rest[0].IndexOfAny(new[] { '\0', '\r', '\n' }) < 0
                        ? new ParsedCommand(CommandKind.Action, action, target: rest[0])
                        : Usage_();

                case "warn":
                    // Unlike kick and ban, a warning needs at least one reason word.
                    return rest.Count >= 2
                        ? new ParsedCommand(CommandKind.Action, action, target: rest[0], text: Extra(1))
                        : Usage_();

                case "mute":
                    {
                        if (rest.Count == 0) return Usage_();
                        if (rest.Count == 1)
                        {
                            // A bare player gets neither a duration nor untilLifted.
                            return new ParsedCommand(CommandKind.Action, action, target: rest[0]);
                        }
                        bool forever = rest[1].Equals("forever", StringComparison.OrdinalIgnoreCase);
                        // The second word must be forever or a duration that Durations.Parse
                        // accepts with minutes as its unit and 10080 as its bound. It is never
                        // read as the start of a reason, so "mute bob spamming" gives usage.
                        TimeSpan? span = forever ? null : Durations.Parse(rest[1], DurationUnit.Minutes, 10080);
                        return forever || span is not null
                            ? new ParsedCommand(CommandKind.Action, action, target: rest[0], text: Extra(2),
                                duration: span, untilLifted: forever)
                            : Usage_();
                    }

                case "tempban":
                    {
                        if (rest.Count < 2) return Usage_();
                        // A duration is required, parsed with hours as the unit and 8760 as the
                        // bound; the reason starts after it.
                        TimeSpan? span = Durations.Parse(rest[1], DurationUnit.Hours, 8760);
                        return span is not null
                            ? new ParsedCommand(CommandKind.Action, action, target: rest[0], text: Extra(2), duration: span)
                            : Usage_();
                    }

                case "unmute" or "unban":
                    return rest.Count == 1
                        ? new ParsedCommand(CommandKind.Action, action, target: rest[0])
                        : Usage_();

                case "say":
                    // Every word becomes the message, rejoined with single spaces; the last
                    // positional argument carries the saytop flag.
                    return rest.Count >= 1
                        ? new ParsedCommand(CommandKind.Action, action, "", Extra(0), null, 0, false, null, topLeft)
                        : Usage_();

                case "shutdown":
                    // Plain digits from 1 to ShutdownCountdown.MaxMinutes, carried in the minutes
                    // field.
                    return rest.Count == 1 && int.TryParse(rest[0], NumberStyles.None,
                            CultureInfo.InvariantCulture, out int minutes) && minutes >= 1 && minutes <= ShutdownCountdown.MaxMinutes
                        ? new ParsedCommand(CommandKind.Action, action, minutes: minutes)
                        : Usage_();

                default:
                    // Save, seed, resumetime, cancelshutdown and resetresources have no branch of
                    // their own and take no further words.
                    return rest.Count == 0 ? new ParsedCommand(CommandKind.Action, action) : Usage_();
            }

            string Extra(int from) => string.Join(" ", rest.Skip(from));
        }
    }
}
