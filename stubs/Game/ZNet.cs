// Stand-in for the game's networking (ZNet, ZNetPeer, ZRpc, sockets, World, synced id lists): one process, peers in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs the host and its clients in one process. StandIn.Side names the side that is running now,
/// with null meaning the host, and GetUID, IsServer, GetPeers and IsAdmin all answer for that side,
/// so a client sees only its server peer and the admin list it last received. Join refuses banned
/// ids, and also ids missing from the permitted list when that list is not empty. It then draws a
/// fresh nonzero uid, links a server peer and spawns the character as that side. The clock follows
/// Time.time but moves only through UpdateNetTime on the host, and Disconnect hands the leaver's
/// objects to the host. SyncedList rewrites its file, under a comment header, after every real
/// change, and skips blank, comment and duplicate lines when it loads. Host must run first, because
/// it sets hostUid and the static instances that everything else reads.
/// </summary>
public interface ISocket
{
    string GetHostName();
    bool IsConnected();
}

/// <summary>One end of a connection; its host name is the platform id of the player on the other end.</summary>
public class ZSocket : ISocket
{
    private readonly string hostName;
    internal bool connected = true;
    public ZSocket(string hostName) { this.hostName = hostName; }
    public string GetHostName() => hostName;
    public bool IsConnected() => connected;
}

public class ZRpc
{
    private readonly ISocket socket;
    public ZRpc(ISocket socket) { this.socket = socket; }
    public bool IsConnected() => socket.IsConnected();
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public bool m_server;
    /// <summary>Stand-in: for a connected client (server side), the client's own peer object for the server.</summary>
    public ZNetPeer? m_serverPeer;
    /// <summary>Stand-in: the admin list as the server last sent it to this client.</summary>
    public List<string> m_adminListReceived = new List<string>();

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_rpc.IsConnected() && (m_server || !m_characterID.IsNone());

    public Vector3 GetRefPos()
    {
        ZDO? character = ZDOMan.instance?.GetZDO(m_characterID);
        return character != null ? character.GetPosition() : Vector3.zero;
    }
}

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet? instance;
    private static long hostUid;

    public SyncedList m_adminList = null!;
    public SyncedList m_bannedList = null!;
    public SyncedList m_permittedList = null!;
    public bool m_dedicated;
    public double m_netTime;
    public string m_saveFolder = "";
    public int m_saveCount;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private World m_world = null!;
    private float lastClock;
    private readonly System.Random random = new System.Random();

    /// <summary>The uid of the side that is running now (the host or a connected client).</summary>
    public static long GetUID() => StandIn.Side?.m_uid ?? hostUid;

    public bool IsServer() => StandIn.Side == null;
    public bool IsDedicated() => m_dedicated;

    public List<ZNetPeer> GetPeers()
    {
        ZNetPeer? side = StandIn.Side;
        if (side == null) return new List<ZNetPeer>(m_peers);
        return side.m_serverPeer != null && m_peers.Contains(side) ? new List<ZNetPeer> { side.m_serverPeer } : new List<ZNetPeer>();
    }

    public ZNetPeer? GetPeer(long uid) => GetPeers().FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer? GetPeer(ZRpc rpc) => GetPeers().FirstOrDefault(p => ReferenceEquals(p.m_rpc, rpc));
    public ZNetPeer? GetPeerByPlayerName(string name) => GetPeers().FirstOrDefault(p => p.m_playerName == name);
    public ZNetPeer? GetPeerByHostName(string hostName) => GetPeers().FirstOrDefault(p => p.m_socket.GetHostName() == hostName);

    public ZNetPeer? GetServerPeer() => StandIn.Side == null ? null : GetPeers().FirstOrDefault();
    public ZRpc? GetServerRPC() => GetServerPeer()?.m_rpc;

    public bool IsAdmin(string hostName)
    {
        ZNetPeer? side = StandIn.Side;
        return side == null ? m_adminList.Contains(hostName) : side.m_adminListReceived.Contains(hostName);
    }

    /// <summary>Sends the admin list to every connected client.</summary>
    public void SendAdminList()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_adminListReceived = m_adminList.GetList();
    }

    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world.m_uid;

    public Vector3 GetReferencePosition()
    {
        Player? local = Player.m_localPlayer;
        return local != null ? local.transform.position : Vector3.zero;
    }

    // ---- time ----

    public double GetTimeSeconds() { Advance(); return m_netTime; }
    public void SetNetTime(double time) { Advance(); m_netTime = time; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNetTime(float dt)
    {
        if (IsServer()) m_netTime += dt;
    }

    /// <summary>The world clock follows Unity's Time: whatever passed since the last look goes through UpdateNetTime.</summary>
    private void Advance()
    {
        float now = Time.time;
        float dt = now - lastClock;
        if (dt <= 0) return;
        lastClock = now;
        StandIn.As(null, () => UpdateNetTime(dt));
    }

    /// <summary>Each frame: the clock moves, and every character gets its physics step on its own side.</summary>
    private void Update()
    {
        Advance();
        foreach (Player player in Player.s_players.ToArray())
            if (player) StandIn.As(SideOf(player), player.FixedUpdate);
    }

    internal ZNetPeer? SideOf(Player player)
    {
        ZDO? zdo = player.GetZDO();
        return zdo == null ? null : m_peers.FirstOrDefault(p => p.m_characterID == zdo.m_uid);
    }

    // ---- connections ----

    public void Ban(string user)
    {
        ZNetPeer? peer = GetPeerByPlayerName(user) ?? GetPeerByHostName(user);
        m_bannedList.Add(peer != null ? peer.m_socket.GetHostName() : user);
    }

    public void Unban(string user)
    {
        ZNetPeer? peer = GetPeerByPlayerName(user);
        m_bannedList.Remove(peer != null ? peer.m_socket.GetHostName() : user);
    }

    public bool IsBanned(string hostName) => m_bannedList.Contains(hostName);

    public void InternalKick(ZNetPeer peer) => Disconnect(peer);

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        Player? player = StandIn.As(peer, () => Player.m_localPlayer);
        if (player) ZNetScene.instance!.Destroy(player!.gameObject);
        ((ZSocket)peer.m_socket).connected = false;
        if (peer.m_serverPeer != null) ((ZSocket)peer.m_serverPeer.m_socket).connected = false;
        // What the leaving client owned passes to the server.
        foreach (ZDO zdo in ZDOMan.instance!.m_objectsByID.Values)
            if (zdo.GetOwner() == peer.m_uid) zdo.SetOwner(hostUid);
        PerSide.Forget(peer);
    }

    /// <summary>Stand-in: a player connects with a name and platform id. Returns null when the server refuses them.</summary>
    public ZNetPeer? Join(string playerName, string platformId, Vector3? position = null)
    {
        if (IsBanned(platformId)) return null;
        if (m_permittedList.Count() > 0 && !m_permittedList.Contains(platformId)) return null;
        long uid;
        do uid = (long)(random.NextDouble() * long.MaxValue); while (uid == 0 || uid == hostUid || m_peers.Any(p => p.m_uid == uid));
        var peer = new ZNetPeer(new ZSocket(platformId), false) { m_uid = uid, m_playerName = playerName };
        peer.m_serverPeer = new ZNetPeer(new ZSocket("host"), true) { m_uid = hostUid, m_playerName = m_world.m_name };
        m_peers.Add(peer);
        peer.m_adminListReceived = m_adminList.GetList();
        Player player = StandIn.As(peer, () => Player.Spawn(playerName, position ?? SpawnPoint()));
        peer.m_characterID = player.GetZDO()!.m_uid;
        return peer;
    }

    /// <summary>Stand-in: a player disconnects.</summary>
    public void Leave(ZNetPeer peer) => Disconnect(peer);

    private Vector3 SpawnPoint()
    {
        var p = new Vector3((float)(random.NextDouble() * 8 - 4), 0, (float)(random.NextDouble() * 8 - 4));
        return Heightmap.GetHeight(p, out float h) ? new Vector3(p.x, h, p.z) : p;
    }

    // ---- saving ----

    /// <summary>Writes the world's objects and clock to its file; optionally has every client save its character.</summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        string folder = Path.Combine(m_saveFolder, "worlds_local");
        Directory.CreateDirectory(folder);
        var package = new ZPackage();
        package.Write(GetTimeSeconds());
        package.Write(ZDOMan.instance!.m_objectsByID.Count);
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            package.Write(zdo.m_uid);
            package.Write(zdo.m_prefab);
            package.Write(zdo.GetPosition());
            package.Write(zdo.GetOwner());
        }
        File.WriteAllBytes(Path.Combine(folder, m_world.m_name + ".db"), package.GetArray());
        m_saveCount++;
        if (saveOtherPlayerProfiles)
            foreach (ZNetPeer peer in m_peers.ToArray())
                StandIn.As(peer, () =>
                {
                    Player? player = Player.m_localPlayer;
                    PlayerProfile? profile = Game.instance?.GetPlayerProfile();
                    if (player == null || profile == null) return;
                    profile.SavePlayerData(player);
                    profile.Save();
                });
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "World saved");
    }

    // ---- the world ----

    /// <summary>
    /// Stand-in: creates the world as a listen host: the network, the object database, the zones, the clock, the
    /// admin/banned/permitted lists (files in <paramref name="saveFolder"/>) and the host's own player.
    /// </summary>
    public static ZNet Host(string worldName, string seedName, string hostPlayerName, string saveFolder)
    {
        Directory.CreateDirectory(saveFolder);
        var root = new GameObject("_NetSceneRoot");
        UnityEngine.Object.DontDestroyOnLoad(root);
        hostUid = Math.Abs(Guid.NewGuid().GetHashCode()) + 1L;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        Chat.RegisterRpc();

        ZNet net = root.AddComponent<ZNet>();
        instance = net;
        net.m_saveFolder = saveFolder;
        net.m_world = new World
        {
            m_name = worldName,
            m_seedName = seedName,
            m_seed = seedName.GetStableHashCode(),
            m_uid = Math.Abs((long)worldName.GetStableHashCode() * 7919 + seedName.GetStableHashCode()) + 1,
        };
        net.m_adminList = new SyncedList(new FileHelpers.FileLocation(FileHelpers.FileSource.Local, Path.Combine(saveFolder, "adminlist.txt")), "List admin players ID  ONE per line");
        net.m_bannedList = new SyncedList(new FileHelpers.FileLocation(FileHelpers.FileSource.Local, Path.Combine(saveFolder, "bannedlist.txt")), "List banned players ID  ONE per line");
        net.m_permittedList = new SyncedList(new FileHelpers.FileLocation(FileHelpers.FileSource.Local, Path.Combine(saveFolder, "permittedlist.txt")), "List permitted players ID ONE per line");

        EnvMan env = root.AddComponent<EnvMan>();
        EnvMan.instance = env;
        net.lastClock = Time.time;
        net.m_netTime = env.m_dayLengthSec + env.m_dayLengthSec * 0.25;
        ZNetScene.instance = root.AddComponent<ZNetScene>();
        ZoneSystem.instance = root.AddComponent<ZoneSystem>();
        ZoneSystem.instance.GenerateLocations(net.m_world.m_seed);
        Localization.instance = new Localization();
        ObjectDB.instance = root.AddComponent<ObjectDB>();
        ObjectDB.instance.Populate();
        ClutterSystem.instance = root.AddComponent<ClutterSystem>();
        Game.instance = root.AddComponent<Game>();
        Game.instance.m_playerPrefab = Player.Prefab();
        Player.Spawn(hostPlayerName, net.SpawnPoint());
        return net;
    }
}

/// <summary>The game's file location (where a list or save lives).</summary>
public static class FileHelpers
{
    public enum FileSource { Local }
    public enum FileHelperType { Binary, Json }

    public class FileLocation
    {
        public FileSource m_fileSource;
        public string m_path;
        public FileLocation(FileSource fileSource, string path) { m_fileSource = fileSource; m_path = path; }
    }
}

/// <summary>Reads a file the game keeps, as text.</summary>
public class FileReader : IDisposable
{
    public StreamReader m_stream;
    public FileReader(string path, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local, FileHelpers.FileHelperType fileHelperType = FileHelpers.FileHelperType.Binary)
    {
        m_stream = new StreamReader(File.OpenRead(path));
    }
    public void Dispose() => m_stream.Dispose();
}

/// <summary>A list of platform ids kept in a file, one id a line (admins, bans, permitted players).</summary>
public class SyncedList
{
    public FileHelpers.FileLocation m_fileLocation;
    private readonly string header;
    private readonly List<string> list = new List<string>();

    public SyncedList(FileHelpers.FileLocation fileLocation, string defaults)
    {
        m_fileLocation = fileLocation;
        header = defaults;
        Load();
    }

    public List<string> GetList() => new List<string>(list);
    public int Count() => list.Count;
    public bool Contains(string s) => list.Contains(s);

    public void Add(string s)
    {
        if (list.Contains(s)) return;
        list.Add(s);
        Save();
    }

    public void Remove(string s)
    {
        if (!list.Remove(s)) return;
        Save();
    }

    private void Load()
    {
        list.Clear();
        if (!File.Exists(m_fileLocation.m_path)) { Save(); return; }
        foreach (string raw in File.ReadAllLines(m_fileLocation.m_path))
        {
            string line = raw.Trim();
            if (line.Length > 0 && !line.StartsWith("//", StringComparison.Ordinal) && !list.Contains(line)) list.Add(line);
        }
    }

    private void Save()
    {
        File.WriteAllLines(m_fileLocation.m_path, new[] { "// " + header }.Concat(list));
    }
}
