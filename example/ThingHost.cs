using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Thing.Example;

/// <summary>
/// The start: does the game's and BepInEx's part and no more. It creates the world as listen host,
/// loads the kit and Thing as the chainloader does (Awake, then Start on the first frame), runs
/// frames and turns input lines into what a player or the host would do.
/// </summary>
public sealed class ThingHost
{
    private const float Frame = 0.1f;
    private readonly GameObject manager;
    private readonly Dictionary<string, ZNetPeer> players = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="plugins">GUIDs of other stand-in plug-ins installed beside Thing (see stubs/AdminTool).</param>
    public ThingHost(string configFolder, params string[] plugins)
    {
        Paths.ConfigPath = Path.GetFullPath(configFolder);
        ZNet.Host("Midgard", "Seedling", "Host", Path.Combine(Paths.ConfigPath, "world"));
        manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<ZalraRia.Cyribex.Crucible.Plugin>();
        foreach (string guid in plugins)
            manager.AddComponent(typeof(StandIns.AdminTool.AdminToolPlugin).Assembly.GetTypes()
                .Single(t => t.GetCustomAttributes(typeof(BepInPlugin), false).Cast<BepInPlugin>().Any(p => p.GUID == guid)));
        manager.AddComponent<DelveStandIn.DelvePlugin>();
        manager.AddComponent<ZalraRia.Thing.Runtime.Plugin>();
        RunFrame();
    }

    /// <summary>Runs one input line and returns what every side printed or showed.</summary>
    public IReadOnlyList<string> Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return [];
        string Rest(int from) => string.Join(' ', words.Skip(from));
        var output = new List<string>();
        switch (words[0].ToLowerInvariant())
        {
            case "join" when words.Length == 3:
                ZNetPeer? peer = ZNet.instance.Join(words[1], words[2]);
                if (peer == null) output.Add(words[1] + " was refused by the server.");
                else { players[words[1]] = peer; SynchronizationManager.Instance.SynchronizeInitial(peer); }
                break;
            case "leave" when words.Length == 2 && players.Remove(words[1], out ZNetPeer? leaving):
                ZNet.instance.Leave(leaving);
                break;
            case "as" when words.Length >= 3 && players.TryGetValue(words[1], out ZNetPeer? side):
                StandIn.As(side, () => global::Console.instance.TryRunCommand(Rest(2)));
                break;
            case "chat" when words.Length >= 3 && players.TryGetValue(words[1], out ZNetPeer? speaker):
                StandIn.As(speaker, () => Chat.instance.SendText(Talker.Type.Normal, Rest(2)));
                break;
            case "give" when words.Length >= 3 && Character(words[1]) is { } receiver:
                StandIn.As(PeerOf(words[1]), () => receiver.GetInventory().AddItem(words[2], words.Length > 3 ? Number(words[3]) : 1));
                break;
            case "drop" when words.Length >= 4 && ObjectDB.instance.GetItemPrefab(words[1]) is { } item:
                ItemDrop.DropItem(item.GetComponent<ItemDrop>()!.m_itemData, words.Length > 4 ? Number(words[4]) : 1, Ground(words[2], words[3]), Quaternion.identity);
                break;
            case "piece" when words.Length == 5 && Character(words[4]) is { } creator:
                Piece.Place(words[1], Ground(words[2], words[3]), new Vector3(2, 2, 2), creator.GetPlayerID());
                break;
            case "ward" when words.Length == 4 && Character(words[3]) is { } owner:
                PrivateArea.Place(Ground(words[1], words[2]), owner.GetPlayerID());
                break;
            case "dig" when words.Length == 5:
                TerrainComp.Edit(Ground(words[1], words[2]), Number(words[3]), -Number(words[4]));
                break;
            case "move" when words.Length == 4 && Character(words[1]) is { } mover:
                mover.transform.position = Ground(words[2], words[3]);
                break;
            case "walk" when words.Length == 4 && Character(words[1]) is { } walker:
                Vector3 heading = new Vector3(Number(words[2]), 0, Number(words[3])).normalized;
                StandIn.As(PeerOf(words[1]), () => walker.SetControls(heading, false, false, false, false, false, false, false, false, false, false, false));
                break;
            case "where" when words.Length == 2 && Character(words[1]) is { } found:
                output.Add(words[1] + " is at " + found.transform.position.x.ToString("0.#", CultureInfo.InvariantCulture) + " " +
                    found.transform.position.z.ToString("0.#", CultureInfo.InvariantCulture));
                break;
            case "items" when words.Length == 2 && Character(words[1]) is { } holder:
                output.Add(words[1] + " holds: " + string.Join(", ", holder.GetInventory().GetAllItems().Select(i => i.m_dropPrefab!.name + " x" + i.m_stack)));
                break;
            case "key" when words.Length >= 2:
                KeyboardShortcut shortcut = KeyboardShortcut.Deserialize(Rest(1));
                UnityEngine.Input.Press(shortcut.Modifiers.Append(shortcut.MainKey).ToArray());
                break;
            case "show":
                output.AddRange(KitWindow.Describe());
                break;
            case "click" when words.Length >= 2:
                output.Add(KitWindow.Click(Rest(1)));
                break;
            case "type" when words.Length >= 3:
                output.Add(KitWindow.Type(words[1], Rest(2)));
                break;
            case "wait" when words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds):
                for (float passed = 0; passed < seconds; passed += Frame)
                {
                    // Game time is real time: Thing's server counts it with a stopwatch.
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(Frame));
                    Time.Advance(Frame);
                    RunFrame();
                    output.AddRange(Shown());
                }
                break;
            case "quit":
                UnityEngine.Object.Destroy(manager);
                break;
            default:
                global::Console.instance.TryRunCommand(line);
                break;
        }
        output.RemoveAll(string.IsNullOrEmpty);
        RunFrame();
        output.AddRange(Shown());
        return output;
    }

    /// <summary>The side of a player named on the line: "host" or a connected player.</summary>
    private ZNetPeer? PeerOf(string name) => players.TryGetValue(name, out ZNetPeer? peer) ? peer : null;

    private Player? Character(string name) =>
        name.Equals("host", StringComparison.OrdinalIgnoreCase) || players.ContainsKey(name) ? StandIn.As(PeerOf(name), () => Player.m_localPlayer) : null;

    private static int Number(string text) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 1;

    /// <summary>A point on the ground at x, z.</summary>
    private static Vector3 Ground(string x, string z)
    {
        var point = new Vector3(Number(x), 0, Number(z));
        return Heightmap.GetHeight(point, out float height) ? new Vector3(point.x, height, point.z) : point;
    }

    /// <summary>
    /// One frame of the process. Thing keeps one set of statics, so its Update runs on the host's
    /// side only; what a player's side does runs when a call crosses to it.
    /// </summary>
    private static void RunFrame() => MonoBehaviour.RunFrame();

    /// <summary>What each side printed on its console or showed on screen since the last look.</summary>
    private IEnumerable<string> Shown()
    {
        foreach (string text in Side(null)) yield return text;
        foreach (var player in players.ToArray())
            foreach (string text in Side(player.Value)) yield return "[" + player.Key + "] " + text;
    }

    private static List<string> Side(ZNetPeer? side) => StandIn.As(side, () =>
        global::Console.instance.Drain().Concat(Chat.instance.Drain()).Concat(MessageHud.instance.Drain()).ToList());
}
