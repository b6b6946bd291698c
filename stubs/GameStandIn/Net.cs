// Stand-in for the game's network: packages, per-connection RPCs, routed RPCs, peers, the
// per-character ZDO positions the server keeps, and the connection handshake. TCP on loopback,
// one connection per client; reader threads only queue, every message is handled on the main
// thread by ZNet.Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());

    /// <summary>Typed RPC arguments: string, bool, int, long and nested packages.</summary>
    internal void WriteArgs(object[] args)
    {
        foreach (object arg in args)
        {
            switch (arg)
            {
                case string s: Write(s); break;
                case bool b: Write(b); break;
                case int i: Write(i); break;
                case long l: Write(l); break;
                case ZPackage p: Write(p); break;
                default: throw new ArgumentException("RPC argument type not supported: " + arg?.GetType());
            }
        }
    }

    internal T Read<T>()
    {
        object value;
        if (typeof(T) == typeof(string)) value = ReadString();
        else if (typeof(T) == typeof(bool)) value = ReadBool();
        else if (typeof(T) == typeof(int)) value = ReadInt();
        else if (typeof(T) == typeof(long)) value = ReadLong();
        else value = ReadPackage();
        return (T)value;
    }
}

/// <summary>One TCP connection; frames are a length and a package. GetHostName is the account.</summary>
public class ZSocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    internal string m_hostName;
    internal volatile bool m_closed;

    internal ZSocket(TcpClient client, ZNetPeer peer)
    {
        m_client = client;
        m_stream = client.GetStream();
        new Thread(() => ReadLoop(peer)) { IsBackground = true }.Start();
    }

    public string GetHostName() => m_hostName;
    public bool IsConnected() => !m_closed;

    internal void Send(byte[] data)
    {
        if (m_closed)
            return;
        try
        {
            m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            m_stream.Write(data, 0, data.Length);
        }
        catch (IOException) { m_closed = true; }
    }

    private void ReadLoop(ZNetPeer peer)
    {
        try
        {
            byte[] header = new byte[4];
            while (ReadExactly(header))
            {
                byte[] data = new byte[BitConverter.ToInt32(header, 0)];
                if (!ReadExactly(data))
                    break;
                ZNet.Incoming.Enqueue((peer, data));
            }
        }
        catch (Exception) { }
        m_closed = true;
        ZNet.Incoming.Enqueue((peer, null));
    }

    private bool ReadExactly(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = m_stream.Read(buffer, read, buffer.Length - read)) <= 0)
                return false;
        return true;
    }

    internal void Close()
    {
        m_closed = true;
        m_client.Close();
    }
}

public class ZRpc
{
    private readonly ZSocket m_socket;
    private readonly Dictionary<string, Action<ZPackage>> m_functions = new Dictionary<string, Action<ZPackage>>();

    internal ZRpc(ZSocket socket) => m_socket = socket;

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = pkg => f(this, pkg.Read<T>());

    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(method);
        pkg.WriteArgs(parameters);
        m_socket.Send(pkg.GetArray());
    }

    public bool IsConnected() => m_socket.IsConnected();

    /// <summary>An RPC this side never registered is ignored, as the game does.</summary>
    internal void Handle(byte[] data)
    {
        ZPackage pkg = new ZPackage(data);
        if (m_functions.TryGetValue(pkg.ReadString(), out Action<ZPackage> f))
            f(pkg);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
    public ZSocket m_socket;
    public ZRpc m_rpc;
    internal bool m_ready;

    public bool IsReady() => m_ready && m_rpc.IsConnected();
}

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
}

public class ZDO
{
    private Vector3 m_position;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
}

public class ZDOMan
{
    public static ZDOMan instance { get; } = new ZDOMan();

    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public ZDO GetOrCreateZDO(ZDOID id)
    {
        if (!m_objects.TryGetValue(id, out ZDO zdo))
            m_objects[id] = zdo = new ZDO();
        return zdo;
    }

    public void DestroyZDO(ZDOID id) => m_objects.Remove(id);
}

public class World
{
    public string m_name;

    public World(string name) => m_name = name;
}

public class ZNet
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected }

    public static ZNet instance { get; private set; }
    public static World World { get; set; }

    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    private static readonly long m_uid = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
    internal static readonly ConcurrentQueue<(ZNetPeer peer, byte[] data)> Incoming = new ConcurrentQueue<(ZNetPeer, byte[])>();
    private static readonly ConcurrentQueue<TcpClient> Accepted = new ConcurrentQueue<TcpClient>();

    private readonly bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly string m_playerName, m_account;
    private readonly Vector3 m_position;

    /// <summary>Called on the client when the server has answered its PeerInfo: the player spawns.</summary>
    public Action m_onServerReady;

    public ZNet(bool isServer, string playerName, string account, Vector3 position)
    {
        instance = this;
        m_isServer = isServer;
        m_playerName = playerName;
        m_account = account;
        m_position = position;
        new ZRoutedRpc(isServer);
    }

    public bool IsServer() => m_isServer;
    public static long GetUID() => m_uid;
    public double GetTimeSeconds() => MonoBehaviour.Now;
    public List<ZNetPeer> GetConnectedPeers() => m_peers.ToList();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid && uid != 0);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public static ZDOID LocalCharacterID => new ZDOID(m_uid, 1);

    public void StartServer(int port)
    {
        // The listener is bound to loopback only, so unlike a game server it cannot be reached
        // from another machine.
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() => { while (true) Accepted.Enqueue(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
    }

    /// <summary>The client's PeerInfo goes out after everything sent inside OnNewConnection.</summary>
    public void Connect(string host, int port)
    {
        m_connectionStatus = ConnectionStatus.Connecting;
        ZNetPeer peer = AddPeer(new TcpClient(host, port));
        SendPeerInfo(peer.m_rpc);
    }

    private ZNetPeer AddPeer(TcpClient client)
    {
        ZNetPeer peer = new ZNetPeer();
        peer.m_socket = new ZSocket(client, peer);
        peer.m_rpc = new ZRpc(peer.m_socket);
        m_peers.Add(peer);
        OnNewConnection(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", (rpc, error) => m_connectionStatus = (ConnectionStatus)error);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => ZRoutedRpc.instance.RPC_RoutedRPC(pkg));
        peer.m_rpc.Register<ZPackage>("CharacterPos", (rpc, pkg) => ZDOMan.instance.GetOrCreateZDO(peer.m_characterID).SetPosition(pkg.ReadVector3()));
    }

    private void SendPeerInfo(ZRpc rpc)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_uid);
        pkg.Write(m_playerName ?? "");
        pkg.Write(m_account ?? "");
        pkg.Write(m_position);
        rpc.Invoke("PeerInfo", pkg);
    }

    /// <summary>Server: the peer is ready and gets the server's PeerInfo. Client: the server is ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.First(p => p.m_rpc == rpc);
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_socket.m_hostName = pkg.ReadString();
        peer.m_characterID = new ZDOID(peer.m_uid, 1);
        peer.m_ready = true;
        if (m_isServer)
        {
            ZDOMan.instance.GetOrCreateZDO(peer.m_characterID).SetPosition(pkg.ReadVector3());
            SendPeerInfo(rpc);
            return;
        }
        m_connectionStatus = ConnectionStatus.Connected;
        m_onServerReady?.Invoke();
    }

    /// <summary>Moves the local character: its own ZDO, and the server's copy on a client.</summary>
    public void SetLocalPosition(Vector3 position)
    {
        ZDOMan.instance.GetOrCreateZDO(LocalCharacterID).SetPosition(position);
        ZPackage pkg = new ZPackage();
        pkg.Write(position);
        GetServerPeer()?.m_rpc.Invoke("CharacterPos", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        ZDOMan.instance.DestroyZDO(peer.m_characterID);
        peer.m_socket.Close();
        if (!m_isServer && m_connectionStatus < ConnectionStatus.ErrorVersion)
            m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    /// <summary>Accepts new connections and handles every queued message, on the main thread.</summary>
    public void Update()
    {
        while (Accepted.TryDequeue(out TcpClient client))
            AddPeer(client);
        while (Incoming.TryDequeue(out (ZNetPeer peer, byte[] data) message))
        {
            if (!m_peers.Contains(message.peer))
                continue;
            if (message.data == null)
                Disconnect(message.peer);
            else
                message.peer.m_rpc.Handle(message.data);
        }
    }

    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers.ToList())
            peer.m_socket.Close();
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; private set; }

    private readonly bool m_server;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, pkg) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, pkg) => f(sender, pkg.Read<T>());
    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name] = (sender, pkg) => f(sender, pkg.Read<T>(), pkg.Read<U>());
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name] = (sender, pkg) => f(sender, pkg.Read<T>(), pkg.Read<U>(), pkg.Read<V>());

    public long GetServerPeerID() => m_server ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(ZNet.GetUID());
        pkg.Write(targetPeerID);
        pkg.Write(methodName);
        ZPackage args = new ZPackage();
        args.WriteArgs(parameters);
        pkg.Write(args);
        RPC_RoutedRPC(new ZPackage(pkg.GetArray()));
    }

    /// <summary>Runs a call meant for this side; the server sends the others on to their peer.</summary>
    internal void RPC_RoutedRPC(ZPackage pkg)
    {
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        string method = pkg.ReadString();
        ZPackage args = pkg.ReadPackage();
        if (target == ZNet.GetUID())
        {
            if (m_functions.TryGetValue(method, out Action<long, ZPackage> f))
                f(sender, args);
            return;
        }
        // A call addressed to everybody, which the game runs locally and hands to every peer,
        // finds no peer here because GetPeer refuses uid 0, so such a call is dropped.
        ZNetPeer next = m_server ? ZNet.instance.GetPeer(target) : ZNet.instance.GetServerPeer();
        next?.m_rpc.Invoke("RoutedRPC", new ZPackage(pkg.GetArray()));
    }
}
