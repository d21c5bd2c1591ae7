// A plain stand-in for the game's networking: a session with peers, routed calls whose arguments
// travel serialized in a ZPackage, and the per-object ZDO store. Nothing leaves the process: calls
// for peers are kept in m_sent, and the host hands in calls that arrive from a peer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public ZNetPeer(long uid) => m_uid = uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_uid;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        s_uid = new System.Random().Next(1, int.MaxValue);
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public static long GetUID() => s_uid;
    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>The host's part: a peer joins the session.</summary>
    public ZNetPeer Connect(long uid)
    {
        var peer = new ZNetPeer(uid);
        m_peers.Add(peer);
        return peer;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, (Type[] Types, Action<long, object[]> Call)> m_functions = new Dictionary<string, (Type[], Action<long, object[]>)>();

    /// <summary>Calls sent to peers: the peer, the method and the serialized arguments.</summary>
    public readonly List<(long Peer, string Method, ZPackage Args)> m_sent = new List<(long, string, ZPackage)>();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1]));

    /// <summary>Target 0 reaches every peer and the sender itself.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (var p in parameters) args.WriteObject(p);
        foreach (var peer in ZNet.instance ? ZNet.instance.GetPeers() : new List<ZNetPeer>())
            if (targetPeerID == 0 || targetPeerID == peer.m_uid) m_sent.Add((peer.m_uid, methodName, args));
        if (targetPeerID == 0 || targetPeerID == ZNet.GetUID()) Deliver(ZNet.GetUID(), methodName, new ZPackage(args.GetArray()));
    }

    /// <summary>A call arriving from a peer, its arguments serialized as they were sent.</summary>
    public void Receive(long sender, string methodName, ZPackage args) => Deliver(sender, methodName, new ZPackage(args.GetArray()));

    private void Deliver(long sender, string methodName, ZPackage args)
    {
        if (!m_functions.TryGetValue(methodName, out var f)) return;
        var values = new object[f.Types.Length];
        for (int i = 0; i < values.Length; i++) values[i] = args.ReadObject(f.Types[i]);
        f.Call(sender, values);
    }
}

/// <summary>Each value in its own width: a byte as one byte, bool one, Vector3 twelve, a string with its length.</summary>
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
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(byte v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }

    public void Write(ZPackage p)
    {
        var data = p.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public byte ReadByte() => m_reader.ReadByte();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));

    internal void WriteObject(object v)
    {
        switch (v)
        {
            case string s: Write(s); break;
            case Vector3 x: Write(x); break;
            case ZPackage p: Write(p); break;
            default: throw new ArgumentException("Cannot send " + v?.GetType());
        }
    }

    internal object ReadObject(Type t) =>
        t == typeof(string) ? ReadString() : t == typeof(Vector3) ? ReadVector3() : t == typeof(ZPackage) ? (object)ReadPackage()
        : throw new ArgumentException("Cannot receive " + t);
}

public class ZDO
{
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    private long m_owner;

    /// <summary>Counts the writes, as the game's revision does for what needs sending.</summary>
    public uint DataRevision { get; private set; }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool GetBool(string name, bool defaultValue = false) => m_bools.TryGetValue(name, out var v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.TryGetValue(name, out var v) ? v : defaultValue;

    public void Set(string name, bool value)
    {
        m_bools[name] = value;
        DataRevision++;
    }

    public void Set(string name, float value)
    {
        m_floats[name] = value;
        DataRevision++;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZNet.GetUID());
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}
