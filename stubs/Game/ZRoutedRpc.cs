// Stand-in for the game's routed RPC: calls travel as real packages from the sender's side to the target's side.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Sends a call as a package holding the message id, sender uid, target uid, target object id,
/// method hash and argument package, and the sender handles it itself when it is the target or the
/// target is everybody. A client passes everything else to the server, whose Route hands it to the
/// target client, or to every client but the sender, each handled as that client. Handlers decode
/// arguments in their type order, only the types in Write and Read can travel, and a call aimed at
/// an object id runs nothing.
/// </summary>
public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc? instance;

    private readonly Dictionary<int, Action<long, ZPackage>> functions = new Dictionary<int, Action<long, ZPackage>>();
    private long nextMessageId = 1;

    /// <summary>The uid of the side that is running now.</summary>
    public long m_id => ZNet.GetUID();

    public long GetServerPeerID() => StandIn.As(null, () => ZNet.GetUID());

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        functions[name.GetStableHashCode()] = (sender, p) => { T t = Read<T>(p); U u = Read<U>(p); f(sender, t, u); };
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) =>
        functions[name.GetStableHashCode()] = (sender, p) => { T t = Read<T>(p); U u = Read<U>(p); V v = Read<V>(p); B b = Read<B>(p); f(sender, t, u, v, b); };

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var arguments = new ZPackage();
        foreach (object parameter in parameters) Write(arguments, parameter);
        var message = new ZPackage();
        message.Write(nextMessageId++);
        message.Write(m_id);
        message.Write(targetPeerID);
        message.Write(targetZDO);
        message.Write(methodName.GetStableHashCode());
        message.Write(arguments);
        byte[] bytes = message.GetArray();

        if (targetPeerID == m_id || targetPeerID == Everybody) Handle(new ZPackage(bytes));
        if (targetPeerID == m_id) return;
        ZNetPeer? side = StandIn.Side;
        if (side != null)
        {
            // A client sends everything else to the server, which routes it on.
            if (ZNet.instance != null && ZNet.instance.GetServerRPC()?.IsConnected() == true)
                StandIn.As(null, () => RPC_RoutedRPC(side.m_rpc, new ZPackage(bytes)));
            return;
        }
        Route(bytes, targetPeerID, 0);
    }

    /// <summary>A routed message arriving over a connection (from a client at the server, or from the server at a client).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        byte[] bytes = pkg.GetArray();
        var header = new ZPackage(bytes);
        header.ReadLong();
        long sender = header.ReadLong();
        long target = header.ReadLong();
        if (StandIn.Side != null || target == m_id)
        {
            Handle(new ZPackage(bytes));
            return;
        }
        if (target == Everybody) Handle(new ZPackage(bytes));
        Route(bytes, target, sender);
    }

    /// <summary>The server passes a message to its target client, or to every client but the sender.</summary>
    private void Route(byte[] bytes, long target, long sender)
    {
        ZNet? net = ZNet.instance;
        if (net == null) return;
        foreach (ZNetPeer peer in net.GetPeers().ToArray())
        {
            if (target != Everybody && peer.m_uid != target || peer.m_uid == sender || peer.m_serverPeer == null || !peer.m_rpc.IsConnected()) continue;
            ZRpc toClient = peer.m_serverPeer.m_rpc;
            StandIn.As(peer, () => RPC_RoutedRPC(toClient, new ZPackage(bytes)));
        }
    }

    private void Handle(ZPackage message)
    {
        message.ReadLong();
        long sender = message.ReadLong();
        message.ReadLong();
        ZDOID targetZDO = message.ReadZDOID();
        int method = message.ReadInt();
        ZPackage arguments = message.ReadPackage();
        if (!targetZDO.IsNone()) return;
        if (functions.TryGetValue(method, out Action<long, ZPackage> handler)) handler(sender, arguments);
    }

    private static void Write(ZPackage package, object value)
    {
        switch (value)
        {
            case int i: package.Write(i); break;
            case uint u: package.Write(u); break;
            case long l: package.Write(l); break;
            case float f: package.Write(f); break;
            case double d: package.Write(d); break;
            case bool b: package.Write(b); break;
            case string s: package.Write(s); break;
            case byte[] bytes: package.Write(bytes); break;
            case ZPackage p: package.Write(p); break;
            case ZDOID id: package.Write(id); break;
            case Vector3 v: package.Write(v); break;
            case Vector2i v: package.Write(v); break;
            case Quaternion q: package.Write(q); break;
            default: throw new ArgumentException("Unsupported routed RPC parameter: " + value?.GetType().Name);
        }
    }

    private static T Read<T>(ZPackage package)
    {
        Type type = typeof(T);
        object value =
            type == typeof(int) ? package.ReadInt() :
            type == typeof(uint) ? package.ReadUInt() :
            type == typeof(long) ? package.ReadLong() :
            type == typeof(float) ? package.ReadSingle() :
            type == typeof(double) ? package.ReadDouble() :
            type == typeof(bool) ? package.ReadBool() :
            type == typeof(string) ? package.ReadString() :
            type == typeof(byte[]) ? package.ReadByteArray() :
            type == typeof(ZPackage) ? package.ReadPackage() :
            type == typeof(ZDOID) ? package.ReadZDOID() :
            type == typeof(Vector3) ? package.ReadVector3() :
            type == typeof(Vector2i) ? package.ReadVector2i() :
            type == typeof(Quaternion) ? (object)package.ReadQuaternion() :
            throw new ArgumentException("Unsupported routed RPC parameter: " + type.Name);
        return (T)value;
    }
}
