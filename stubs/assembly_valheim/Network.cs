// Stand-in for the game's network (assembly_valheim.dll): networked objects and their data (ZDO, ZDOMan, ZNetView), and
// the link between a server and its clients (ZNet, ZRoutedRpc, ZPackage), which runs between two game processes over
// loopback TCP. Every networked object here belongs to this game, so an RPC to an object's owner runs at once.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static class ZDOExtraData
{
    public enum ConnectionType { Portal = 1 }
}

public class ZDO
{
    public ZDOID m_uid;
    internal int m_prefab;
    internal long m_owner;
    internal Vector3 m_position;
    internal Quaternion m_rotation;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public int GetPrefab() => m_prefab;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void Set(string name, object value) => m_values[name] = value;
    /// <summary>
    /// Reading a value as another type than it was set with throws an InvalidCastException here,
    /// whereas the game keeps each value type apart, so such a read gives the default.
    /// </summary>
    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object value) ? (T)value : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => Get("connection." + type, ZDOID.None);
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => Set("connection." + type, target);
}

public class ZDOMan
{
    private static readonly long s_sessionID = new System.Random().Next(1, int.MaxValue);
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextID;

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, ++m_nextID), m_prefab = prefab, m_owner = s_sessionID, m_position = position };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    private ZDO m_zdo;

    // A networked object gets its ZDO, whose prefab is the hash of the prefab's name.
    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.Replace("(Clone)", "").GetStableHashCode());
        m_zdo.m_rotation = transform.rotation;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Delegate f)) f.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray());
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public string ReadString() => m_reader.ReadString();
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));
    public byte[] GetArray() => m_stream.ToArray();
}

public class ZNetPeer
{
    public long m_uid;
    internal readonly TcpClient m_socket;
    private readonly BinaryWriter m_writer;

    internal ZNetPeer(TcpClient socket)
    {
        m_socket = socket;
        m_writer = new BinaryWriter(socket.GetStream());
    }

    internal void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        lock (m_writer)
        {
            m_writer.Write(data.Length);
            m_writer.Write(data);
        }
    }
}

// The routed RPC: a call by name to one peer or to everybody, with a package of data.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc() { instance = this; }

    /// <summary>
    /// This works only when T is ZPackage, since the package is cast to T, whereas the game also
    /// registers handlers whose arguments are plain values it reads from the package.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, pkg) => f(sender, (T)(object)pkg);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(ZDOMan.GetSessionID());
        pkg.Write(methodName);
        // Only the first parameter is sent, and it must be a ZPackage. Further parameters are
        // dropped, whereas the game writes every parameter into the call.
        pkg.Write((ZPackage)parameters[0]);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (targetPeerID == Everybody || targetPeerID == peer.m_uid) peer.Send(pkg);
        if (targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID()) Handle(new ZPackage(pkg.GetArray()));
    }

    internal void Handle(ZPackage pkg)
    {
        long sender = pkg.ReadLong();
        if (m_functions.TryGetValue(pkg.ReadString(), out Action<long, ZPackage> f)) f(sender, pkg.ReadPackage());
    }
}

// A server listens on 127.0.0.1 and a client connects there. Each side first sends its session ID; what arrives on the
// network threads is handled on the game's thread, in Update.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<Action> m_received = new ConcurrentQueue<Action>();
    private bool m_isServer = true;
    private TcpListener m_listener;

    private void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        Disconnect();
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers.Where(p => p.m_uid != 0L).ToList();
    /// <summary>
    /// Each process counts from a fixed start by its own Time.time, so client and server clocks are
    /// not aligned, whereas the game keeps client time in step with the server's.
    /// </summary>
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Time.time);

    public void StartServer(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(() =>
        {
            try { while (true) Open(m_listener.AcceptTcpClient()); }
            catch (SocketException) { }
        }) { IsBackground = true }.Start();
    }

    public void Connect(int port)
    {
        m_isServer = false;
        Open(new TcpClient(IPAddress.Loopback.ToString(), port));
    }

    public void Disconnect()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
    }

    private void Open(TcpClient socket)
    {
        var peer = new ZNetPeer(socket);
        var hello = new ZPackage();
        hello.Write(ZDOMan.GetSessionID());
        peer.Send(hello);
        m_received.Enqueue(() => m_peers.Add(peer));
        new Thread(() =>
        {
            var reader = new BinaryReader(socket.GetStream());
            try
            {
                long uid = new ZPackage(reader.ReadBytes(reader.ReadInt32())).ReadLong();
                m_received.Enqueue(() => peer.m_uid = uid);
                while (true)
                {
                    var pkg = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
                    m_received.Enqueue(() => ZRoutedRpc.instance?.Handle(pkg));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            m_received.Enqueue(() => m_peers.Remove(peer));
        }) { IsBackground = true }.Start();
    }

    private void Update()
    {
        while (m_received.TryDequeue(out Action handle)) handle();
    }
}
