// Stand-in for the game's network (global namespace), which can't be had here: the session, its
// peers, routed calls and packages. Nothing is sent anywhere: calls to other peers are kept in
// ZRoutedRpc.s_sent, where the host, playing those peers, answers them. A plain replacement written
// from the plugin's calls (shared/standin.md).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>This peer's id.</summary>
    public static long s_uid = 1L;

    public bool m_isServer = true;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance == this) { instance = null; }
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);

    /// <summary>A peer in m_peers has sent its info and joined; the server's own handling of it is not rebuilt.</summary>
    public void RPC_PeerInfo(ZRpc rpc)
    {
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc = new ZRpc();
    public long m_uid;
    public string m_playerName = "";
    public bool m_server;
}

public class ZRpc
{
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    /// <summary>The calls sent to other peers, for the host to answer as those peers.</summary>
    public static readonly List<RoutedCall> s_sent = new List<RoutedCall>();

    private readonly Dictionary<string, Action<long, object[]>> m_handlers = new Dictionary<string, Action<long, object[]>>();

    public class RoutedCall
    {
        /// <summary>The peer it goes to; 0 is every peer.</summary>
        public long m_target;
        /// <summary>The object it is for, or null for a call to the peer itself.</summary>
        public ZNetView m_view;
        public string m_method;
        public object[] m_args;
    }

    public void Register<T>(string name, Action<long, T> f) => m_handlers[name] = (sender, args) => f(sender, (T)args[0]);

    // A package goes as its bytes, as on the network.
    private static object[] Sent(object[] parameters) => Array.ConvertAll(parameters, p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        s_sent.Add(new RoutedCall { m_target = targetPeerID, m_method = methodName, m_args = Sent(parameters) });
    }

    /// <summary>The host's part: a call that another peer sent arrives at the handler registered for it.</summary>
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        if (m_handlers.TryGetValue(methodName, out Action<long, object[]> handler)) { handler(sender, Sent(parameters)); }
    }
}

/// <summary>A network message: real bytes, written and read in order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);

    public void Write(string data) => m_writer.Write(data);

    public int ReadInt() => m_reader.ReadInt32();

    public string ReadString() => m_reader.ReadString();

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}
