/*
 * Holds the result of parsing one command as an immutable object: the constructor assigns all
 * twelve values at once through tuple deconstruction, and each value is exposed as a get-only
 * property. Every argument except the kind has a default, so a caller can name only the fields it
 * sets. The rest stay at the action ListPlayers, empty strings, a null duration, zero minutes,
 * false flags or null requests.
 */
using System;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Communication;
using ZalraRia.Thing.RemoteConfig;

namespace ZalraRia.Thing.Commands;

public sealed class ParsedCommand {
    public ParsedCommand(CommandKind kind, ThingAction action = ThingAction.ListPlayers,
        string target = "", string text = "", TimeSpan? duration = null, int minutes = 0,
        bool freeze = false, MessageEditRequest? message = null, bool topLeft = false,
        bool untilLifted = false, RegenerationRequest? regeneration = null,
        ConfigEditRequest? configFile = null) =>
        (Kind, Action, Target, Text, Duration, Minutes, Freeze, Message, TopLeft, UntilLifted,
            Regeneration, ConfigFile) =
        (kind, action, target, text, duration, minutes, freeze, message, topLeft, untilLifted,
            regeneration, configFile);
    public CommandKind Kind { get; }
    public ThingAction Action { get; }
    public string Target { get; }
    public string Text { get; }
    public TimeSpan? Duration { get; }
    public int Minutes { get; }
    public bool Freeze { get; }
    public MessageEditRequest? Message { get; }
    public bool TopLeft { get; }
    public bool UntilLifted { get; }
    public RegenerationRequest? Regeneration { get; }
    public ConfigEditRequest? ConfigFile { get; }
}
