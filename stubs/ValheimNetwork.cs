// Stand-in for Valheim's network (ZNet, ZNetView, ZDO, ZDOMan, ZPackage, ZRoutedRpc), in one process: a call
// to this peer or to everybody is delivered here, a call to another peer is handed to the network (Sent),
// and a call from another peer arrives through Deliver with that peer's id as sender.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every peer and every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < text.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ text[i];
                if (i + 1 < text.Length) hash2 = ((hash2 << 5) + hash2) ^ text[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value ?? string.Empty);
    public int ReadInt() => _reader.ReadInt32();
    public string ReadString() => _reader.ReadString();
    public void SetPos(int position) => _stream.Position = position;
    public byte[] GetArray() => _stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
}

public class ZDO
{
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private long _owner;

    public ZDO(long owner) { _owner = owner; }

    /// <summary>Moves on every change of a value.</summary>
    public uint DataRevision { get; private set; }

    public long GetOwner() => _owner;
    public void SetOwner(long owner) => _owner = owner;

    public string GetString(int hash, string defaultValue = "") => _values.TryGetValue(hash, out object v) ? (string)v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => _values.TryGetValue(hash, out object v) ? (int)v : defaultValue;

    public void Set(int hash, string value) => Change(hash, value);
    public void Set(int hash, int value) => Change(hash, value);

    private void Change(int hash, object value)
    {
        if (_values.TryGetValue(hash, out object old) && Equals(old, value)) return;
        _values[hash] = value;
        DataRevision++;
    }
}

public static class ZDOMan
{
    /// <summary>This peer's id.</summary>
    internal static long s_sessionID = 0x5E55;

    public static long GetSessionID() => s_sessionID;
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Delegate> _rpcs = new Dictionary<string, Delegate>();
    private ZDO _zdo;

    private void Awake()
    {
        // Each view makes its own object, owned by this peer, so IsOwner holds until the owner is
        // changed, while in the game a view takes its object from the network's object manager.
        _zdo = new ZDO(ZDOMan.GetSessionID());
        ZRoutedRpc.Views[_zdo] = this;
    }

    private void OnDestroy()
    {
        if (_zdo != null) ZRoutedRpc.Views.Remove(_zdo);
        _zdo = null;
    }

    public bool IsValid() => _zdo != null;
    public ZDO GetZDO() => _zdo;
    public bool IsOwner() => _zdo != null && _zdo.GetOwner() == ZDOMan.GetSessionID();
    public void ClaimOwnership() => _zdo?.SetOwner(ZDOMan.GetSessionID());
    public void Destroy() => UnityEngine.Object.Destroy(gameObject);

    public void Register<T>(string name, Action<long, T> handler) => _rpcs[name] = handler;

    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance.Route(targetPeerID, _zdo, method, parameters);
    }

    internal void HandleRPC(long sender, string method, object[] parameters)
    {
        if (_rpcs.TryGetValue(method, out Delegate handler)) ZRoutedRpc.Call(handler, sender, parameters);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    internal static readonly Dictionary<ZDO, ZNetView> Views = new Dictionary<ZDO, ZNetView>();
    private readonly Dictionary<string, Delegate> _functions = new Dictionary<string, Delegate>();

    /// <summary>What was handed to the network for another peer: target, object (null for a routed call), method, arguments.</summary>
    public readonly List<(long Target, ZDO Zdo, string Method, object[] Parameters)> Sent = new List<(long, ZDO, string, object[])>();

    public void Register(string name, Action<long> handler) => _functions[name] = handler;
    public void Register<T>(string name, Action<long, T> handler) => _functions[name] = handler;

    public void InvokeRoutedRPC(string method, params object[] parameters) => InvokeRoutedRPC(ZNet.instance != null ? ZNet.instance.GetServerPeerID() : Everybody, method, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters) => Route(targetPeerID, null, method, parameters);

    internal void Route(long target, ZDO zdo, string method, object[] parameters)
    {
        long me = ZDOMan.GetSessionID();
        if (target != me) Sent.Add((target, zdo, method, parameters.Select(Copy).ToArray()));
        if (target == me || target == Everybody) Deliver(me, zdo, method, parameters);
    }

    /// <summary>The network delivers a call: to the object's view, or to the routed function when there is no object.</summary>
    public void Deliver(long sender, ZDO zdo, string method, params object[] parameters)
    {
        parameters = parameters.Select(Copy).ToArray();
        if (zdo == null)
        {
            if (_functions.TryGetValue(method, out Delegate handler)) Call(handler, sender, parameters);
        }
        else if (Views.TryGetValue(zdo, out ZNetView view) && view != null) view.HandleRPC(sender, method, parameters);
    }

    /// <summary>A package travels as its bytes: the receiver reads its own copy from the start.</summary>
    private static object Copy(object parameter) => parameter is ZPackage package ? new ZPackage(package.GetArray()) : parameter;

    internal static void Call(Delegate handler, long sender, object[] parameters)
    {
        try { handler.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray()); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZNetPeer(long uid) { m_uid = uid; }
}

public struct ZDOID
{
    public long UserID { get; }
    public ZDOID(long userID) { UserID = userID; }
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    public static ZNet instance;

    public bool m_isServer = true;
    public ZNetPeer m_serverPeer;
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance ??= new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_serverPeer;
    public long GetServerPeerID() => m_isServer ? ZDOMan.GetSessionID() : m_serverPeer?.m_uid ?? 0L;
    public List<PlayerInfo> GetPlayerList() => m_players;
}
