// Stand-in for the game's networking layer: packages, the RPC channel over a socket, the Steam socket
// (here a loopback pair inside one process), peers and the network manager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                    break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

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

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public Quaternion ReadQuaternion() =>
        new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }
}

// One end of a loopback connection: what one end sends, the other receives.
public class ZSteamSocket : IDisposable
{
    public HSteamNetConnection m_con;
    private ZSteamSocket m_remote;
    private readonly Queue<byte[]> m_inbox = new Queue<byte[]>();
    private int m_sendQueue;
    public long m_totalSent;

    private ZSteamSocket()
    {
        m_con = SteamLinks.Open(GetSendQueueSize);
    }

    public static ZSteamSocket[] CreateLoopbackPair()
    {
        var a = new ZSteamSocket();
        var b = new ZSteamSocket();
        a.m_remote = b;
        b.m_remote = a;
        return new[] { a, b };
    }

    /// <summary>
    /// Sets only the send rate floor and ceiling (both to the same value) and the send buffer size;
    /// the game's method also registers the Steam callback for connection status changes, which
    /// this stub never does.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static unsafe void RegisterGlobalCallbacks()
    {
        int sendRate = 153600;
        int sendBuffer = 524288;
        SteamNetworkingUtils.SetConfigValue(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin,
            ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero,
            ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, (IntPtr)(&sendRate));
        SteamNetworkingUtils.SetConfigValue(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax,
            ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero,
            ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, (IntPtr)(&sendRate));
        SteamNetworkingUtils.SetConfigValue(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendBufferSize,
            ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero,
            ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, (IntPtr)(&sendBuffer));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Send(ZPackage pkg)
    {
        if (pkg.Size() == 0 || m_remote == null)
            return;
        byte[] data = pkg.GetArray();
        m_totalSent += data.Length;
        m_sendQueue += data.Length;
        m_remote.m_inbox.Enqueue(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZPackage Recv()
    {
        if (m_inbox.Count == 0)
            return null;
        byte[] data = m_inbox.Dequeue();
        if (m_remote != null)
            m_remote.m_sendQueue -= data.Length;
        return new ZPackage(data);
    }

    // Bytes this end sent that the other end has not received yet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetSendQueueSize() => m_sendQueue;

    public void Dispose()
    {
        SteamLinks.Close(m_con);
        m_con = default;
        if (m_remote != null)
            m_remote.m_remote = null;
        m_remote = null;
    }
}

public class ZRpc : IDisposable
{
    public interface RpcMethodStub
    {
        void Invoke(ZRpc rpc, ZPackage pkg);
    }

    public class RpcMethod<T> : RpcMethodStub
    {
        public Action<ZRpc, T> m_action;

        public RpcMethod(Action<ZRpc, T> action)
        {
            m_action = action;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Invoke(ZRpc rpc, ZPackage pkg)
        {
            m_action.DynamicInvoke(Deserialize(rpc, m_action.Method.GetParameters(), pkg));
        }
    }

    public ZSteamSocket m_socket;
    private readonly Dictionary<int, RpcMethodStub> m_functions = new Dictionary<int, RpcMethodStub>();
    private float m_pingTimer;
    // Round trip of the last answered ping, in seconds.
    public float m_ping;

    public ZRpc(ZSteamSocket socket)
    {
        m_socket = socket;
    }

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name.GetStableHashCode()] = new RpcMethod<T>(f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case ZPackage p: pkg.Write(p); break;
                case int i: pkg.Write(i); break;
                case long l: pkg.Write(l); break;
                case float f: pkg.Write(f); break;
                case bool b: pkg.Write(b); break;
                case string s: pkg.Write(s); break;
                // Only ZPackage, int, long, float, bool and string arguments are accepted, and
                // anything else throws; the game's ZRpc also serializes types such as Vector3,
                // Quaternion and ZDOID.
                default: throw new ArgumentException("Unsupported RPC parameter " + parameter);
            }
        }
        m_socket.Send(pkg);
    }

    public void Update(float dt)
    {
        m_pingTimer += dt;
        if (m_pingTimer >= 1f)
        {
            m_pingTimer = 0f;
            var ping = new ZPackage();
            ping.Write(0);
            ping.Write(true);
            ping.Write(Time.realtimeSinceStartupAsDouble);
            m_socket.Send(ping);
        }

        ZPackage pkg;
        while (m_socket != null && (pkg = m_socket.Recv()) != null)
            HandlePackage(pkg);
    }

    private void HandlePackage(ZPackage pkg)
    {
        int hash = pkg.ReadInt();
        if (hash == 0)
        {
            if (pkg.ReadBool())
            {
                var pong = new ZPackage();
                pong.Write(0);
                pong.Write(false);
                pong.Write(pkg.ReadDouble());
                m_socket.Send(pong);
            }
            else
            {
                ReceivePing(pkg);
            }
            return;
        }
        if (m_functions.TryGetValue(hash, out RpcMethodStub method))
            method.Invoke(this, pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceivePing(ZPackage package)
    {
        m_ping = (float)(Time.realtimeSinceStartupAsDouble - package.ReadDouble());
    }

    public static object[] Deserialize(ZRpc rpc, ParameterInfo[] paramInfo, ZPackage pkg)
    {
        var parameters = new object[paramInfo.Length];
        parameters[0] = rpc;
        for (int i = 1; i < paramInfo.Length; i++)
        {
            Type type = paramInfo[i].ParameterType;
            // Reads back only the types Invoke can write, so a handler with a Vector3 or ZDOID
            // parameter throws here, though the game can deliver one.
            if (type == typeof(ZPackage)) parameters[i] = pkg.ReadPackage();
            else if (type == typeof(int)) parameters[i] = pkg.ReadInt();
            else if (type == typeof(long)) parameters[i] = pkg.ReadLong();
            else if (type == typeof(float)) parameters[i] = pkg.ReadSingle();
            else if (type == typeof(bool)) parameters[i] = pkg.ReadBool();
            else if (type == typeof(string)) parameters[i] = pkg.ReadString();
            else throw new ArgumentException("Unsupported RPC parameter type " + type);
        }
        return parameters;
    }

    public void Dispose()
    {
        m_socket?.Dispose();
        m_socket = null;
    }
}

public class ZNetPeer : IDisposable
{
    public ZSteamSocket m_socket;
    public ZRpc m_rpc;
    public long m_uid;
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ZSteamSocket socket, long uid)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_uid = uid;
    }

    public Vector3 GetRefPos() => m_refPos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispose()
    {
        m_rpc.Dispose();
        m_rpc = null;
        m_socket = null;
    }
}

/// <summary>
/// A plain class here: it is built with a constructor, and Awake must be called by hand. In the
/// game ZNet is a MonoBehaviour that Unity wakes.
/// </summary>
public class ZNet
{
    private static ZNet s_instance;
    private readonly bool m_isServer;
    private readonly ZDOMan m_zdoMan;
    private Vector3 m_referencePosition;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZNet(bool isServer, long sessionID)
    {
        m_isServer = isServer;
        m_zdoMan = new ZDOMan(sessionID);
    }

    public static ZNet instance => s_instance;

    // As Unity wakes the object: this side, with its ZDO manager, becomes the running one.
    public void Awake()
    {
        s_instance = this;
        ZDOMan.s_instance = m_zdoMan;
    }

    public bool IsServer() => m_isServer;

    public Vector3 GetReferencePosition() => m_referencePosition;

    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        m_zdoMan.AddPeer(peer);
    }

    // One frame of this side: receive on every connection, then send.
    public void Update(float dt)
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
            peer.m_rpc?.Update(dt);
        m_zdoMan.Update(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAll(bool shutdown)
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            m_zdoMan.RemovePeer(peer);
            peer.Dispose();
        }
        m_peers.Clear();
    }
}
