// Stand-in for the game's console, chat and message HUD (Terminal, Console, Chat, Talker, MessageHud): one of each per side, keeping what they show.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Stand-in world: a value for each side (the host and every connected client), not part of the game.</summary>
public sealed class PerSide<T>
{
    private readonly Func<T> make;
    private bool hasHost;
    private T host = default!;
    private readonly Dictionary<ZNetPeer, T> peers = new Dictionary<ZNetPeer, T>();

    public PerSide(Func<T> make)
    {
        this.make = make;
        PerSide.Register(this);
    }

    public T Current
    {
        get
        {
            ZNetPeer? side = StandIn.Side;
            if (side == null)
            {
                if (!hasHost) { host = make(); hasHost = true; }
                return host;
            }
            if (!peers.TryGetValue(side, out T value)) peers[side] = value = make();
            return value;
        }
        set
        {
            ZNetPeer? side = StandIn.Side;
            if (side == null) { host = value; hasHost = true; }
            else peers[side] = value;
        }
    }

    internal void Forget(ZNetPeer peer) => peers.Remove(peer);
}

public static class PerSide
{
    private static readonly List<Action<ZNetPeer>> forgetters = new List<Action<ZNetPeer>>();
    internal static void Register<T>(PerSide<T> values) => forgetters.Add(values.Forget);
    /// <summary>A client that disconnects takes its console, chat, HUD and profile with it.</summary>
    internal static void Forget(ZNetPeer peer) { foreach (Action<ZNetPeer> forget in forgetters) forget(peer); }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>The console commands the game knows, by name (mods add theirs).</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Everything printed here, in order (the stand-in keeps it for the example to show).</summary>
    public readonly List<string> m_printed = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public ConsoleEventArgs(string line) => Args = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent action;

        /// <summary>A new command registers itself with the console.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            this.action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public void Print(string text) => m_printed.Add(text);

    /// <summary>Returns what was printed since the last call, and forgets it.</summary>
    public List<string> Drain()
    {
        var lines = new List<string>(m_printed);
        m_printed.Clear();
        return lines;
    }

    /// <summary>Runs a typed line on the current side: "help" lists the commands, otherwise the first word names one.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs((text ?? "").Trim());
        if (args.Length == 0) return;
        if (args[0].Equals("help", StringComparison.OrdinalIgnoreCase))
        {
            foreach (ConsoleCommand command in commands.Values.OrderBy(c => c.Command, StringComparer.Ordinal))
                Print(command.Command + " - " + command.Description);
            return;
        }
        if (commands.TryGetValue(args[0], out ConsoleCommand found)) found.RunAction(args);
        else if (!silentFail) Print("Unknown command " + args[0]);
    }
}

public class Console : Terminal
{
    private static readonly PerSide<Console> consoles = new PerSide<Console>(() => new GameObject("Console").AddComponent<Console>());
    public static Console instance => consoles.Current;
}

public static class Talker
{
    public enum Type { Normal = 1, Shout, Ping }
}

public class Chat : Terminal
{
    private static readonly PerSide<Chat> chats = new PerSide<Chat>(() => new GameObject("Chat").AddComponent<Chat>());
    public static Chat instance => chats.Current;

    /// <summary>Says something: the message goes to every side as a routed call.</summary>
    public void SendText(Talker.Type type, string text)
    {
        Player? player = Player.m_localPlayer;
        Vector3 head = player != null ? player.transform.position + Vector3.up * 1.8f : Vector3.zero;
        string name = player != null ? player.GetPlayerName() : "";
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", head, (int)type, name, text);
    }

    internal static void RegisterRpc() =>
        ZRoutedRpc.instance!.Register<Vector3, int, string, string>("ChatMessage", (sender, position, type, name, text) =>
            instance.Print((type == (int)Talker.Type.Shout ? name.ToUpperInvariant() : name) + ": " + text));
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    private static readonly PerSide<MessageHud> huds = new PerSide<MessageHud>(() => new GameObject("MessageHud").AddComponent<MessageHud>());
    public static MessageHud instance => huds.Current;

    /// <summary>Everything shown, in order, as "[Center] text" or "[TopLeft] text".</summary>
    public readonly List<string> m_shown = new List<string>();

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite? icon = null, bool fixAmount = false, bool showQueued = true)
    {
        m_shown.Add("[" + type + "] " + text + (amount > 0 ? " x" + amount : ""));
    }

    /// <summary>Returns what was shown since the last call, and forgets it.</summary>
    public List<string> Drain()
    {
        var lines = new List<string>(m_shown);
        m_shown.Clear();
        return lines;
    }
}
