// Stand-in for the game's network objects: ZDOID, ZDO (typed values by name and by hash, an owner peer), ZDOMan,
// ZDOVars, ZPackage, ZNetView (an object's ZDO and its RPCs) and ZRoutedRpc. Every peer runs in this one process and
// sees the same ZDOs, so a value set is at once what every peer reads; an RPC runs with its target peer made current
// (see ZNet).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0U;
    }

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ (int)ID * 7919;
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

public class ZDO
{
    public ZDOID m_uid;
    public bool m_destroyed;
    private long _owner;
    private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> _vectors = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> _quaternions = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> _bytes = new Dictionary<int, byte[]>();
    private readonly Dictionary<int, ZDOID> _ids = new Dictionary<int, ZDOID>();

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        _owner = owner;
    }

    public bool IsValid()
    {
        return !m_destroyed;
    }

    public long GetOwner()
    {
        return _owner;
    }

    public void SetOwner(long uid)
    {
        _owner = uid;
    }

    public bool IsOwner()
    {
        return _owner == ZNet.GetUID();
    }

    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, ZDOID value) { Set(name.GetStableHashCode(), value); }

    public void Set(int hash, float value) { _floats[hash] = value; }
    public void Set(int hash, int value) { _ints[hash] = value; }
    public void Set(int hash, long value) { _longs[hash] = value; }
    public void Set(int hash, bool value) { _ints[hash] = value ? 1 : 0; }
    public void Set(int hash, string value) { _strings[hash] = value; }
    public void Set(int hash, Vector3 value) { _vectors[hash] = value; }
    public void Set(int hash, Quaternion value) { _quaternions[hash] = value; }
    public void Set(int hash, byte[] value) { _bytes[hash] = value; }
    public void Set(int hash, ZDOID value) { _ids[hash] = value; }

    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) { return GetQuaternion(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return GetByteArray(name.GetStableHashCode(), defaultValue); }
    public ZDOID GetZDOID(string name) { return GetZDOID(name.GetStableHashCode()); }

    public float GetFloat(int hash, float defaultValue = 0f) { return _floats.TryGetValue(hash, out float v) ? v : defaultValue; }
    public int GetInt(int hash, int defaultValue = 0) { return _ints.TryGetValue(hash, out int v) ? v : defaultValue; }
    public long GetLong(int hash, long defaultValue = 0L) { return _longs.TryGetValue(hash, out long v) ? v : defaultValue; }
    public bool GetBool(int hash, bool defaultValue = false) { return _ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue; }
    public string GetString(int hash, string defaultValue = "") { return _strings.TryGetValue(hash, out string v) ? v : defaultValue; }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return _vectors.TryGetValue(hash, out Vector3 v) ? v : defaultValue; }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { return _quaternions.TryGetValue(hash, out Quaternion v) ? v : defaultValue; }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return _bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue; }
    public ZDOID GetZDOID(int hash) { return _ids.TryGetValue(hash, out ZDOID v) ? v : ZDOID.None; }

    public override string ToString()
    {
        return "ZDO " + m_uid + " owner " + _owner;
    }
}

/// <summary>The keys of the ZDO values the stand-in reads and writes.</summary>
public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_inBed = "inBed".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
    public static readonly int s_maxInstances = "MaxInstances".GetStableHashCode();
    public static readonly int s_randomSkillFactor = "RandomSkillFactor".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
}

/// <summary>All ZDOs of the world by id. There is one for all peers, as they share this process.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> _objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint _nextUid = 1;

    /// <summary>
    /// The position argument is dropped in this stub, and the ZDO keeps no position or prefab,
    /// unlike the game's CreateNewZDO, which records the position (and takes a prefab hash) in the
    /// ZDO it makes.
    /// </summary>
    public ZDO CreateNewZDO(Vector3 position)
    {
        long owner = ZNet.GetUID();
        var zdo = new ZDO(new ZDOID(owner, _nextUid++), owner);
        _objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return !id.IsNone() && _objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_destroyed = true;
        _objectsByID.Remove(zdo.m_uid);
    }
}

/// <summary>A byte package, as the game writes save data and RPC arguments.</summary>
public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _stream = new MemoryStream();
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public void Write(int data) { _writer.Write(data); }
    public void Write(long data) { _writer.Write(data); }
    public void Write(float data) { _writer.Write(data); }
    public void Write(bool data) { _writer.Write(data); }
    public void Write(string data) { _writer.Write(data ?? ""); }

    public int ReadInt() { return _reader.ReadInt32(); }
    public long ReadLong() { return _reader.ReadInt64(); }
    public float ReadSingle() { return _reader.ReadSingle(); }
    public bool ReadBool() { return _reader.ReadBoolean(); }
    public string ReadString() { return _reader.ReadString(); }

    public byte[] GetArray()
    {
        _writer.Flush();
        return _stream.ToArray();
    }
}

/// <summary>One registered RPC: its handler and the argument types after the sender id.</summary>
internal sealed class RpcMethod
{
    private readonly Delegate _action;
    private readonly Type[] _types;

    public RpcMethod(Delegate action)
    {
        _action = action;
        ParameterInfo[] ps = action.GetType().GetMethod("Invoke").GetParameters();
        _types = new Type[ps.Length - 1];
        for (int i = 1; i < ps.Length; i++) _types[i - 1] = ps[i].ParameterType;
    }

    public void Invoke(long sender, string name, object[] args)
    {
        if (args.Length != _types.Length)
        {
            Debug.LogError("RPC " + name + " expects " + _types.Length + " arguments, got " + args.Length);
            return;
        }
        var call = new object[args.Length + 1];
        call[0] = sender;
        for (int i = 0; i < args.Length; i++) call[i + 1] = Convert(args[i], _types[i]);
        try
        {
            _action.DynamicInvoke(call);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException ?? e);
        }
    }

    // Each receiver gets its own copy of a package or hit, as a deserialized argument would be.
    private static object Convert(object arg, Type type)
    {
        if (arg == null) return null;
        if (arg is HitData hit) return hit.Clone();
        if (arg is ZPackage pkg) return new ZPackage(pkg.GetArray());
        if (type.IsInstanceOfType(arg)) return arg;
        return System.Convert.ChangeType(arg, type);
    }
}

/// <summary>RPCs between peers; a call to Everybody runs on every peer, the sender included.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, RpcMethod> _functions = new Dictionary<int, RpcMethod>();

    public void Register(string name, Action<long> f) { _functions[name.GetStableHashCode()] = new RpcMethod(f); }
    public void Register<T>(string name, Action<long, T> f) { _functions[name.GetStableHashCode()] = new RpcMethod(f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { _functions[name.GetStableHashCode()] = new RpcMethod(f); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { _functions[name.GetStableHashCode()] = new RpcMethod(f); }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { _functions[name.GetStableHashCode()] = new RpcMethod(f); }
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) { _functions[name.GetStableHashCode()] = new RpcMethod(f); }
    public void Register<T, U, V, B, K, M>(string name, Action<long, T, U, V, B, K, M> f) { _functions[name.GetStableHashCode()] = new RpcMethod(f); }

    /// <summary>Calls the method on the server peer.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(ZNet.instance.GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Route(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        Route(targetPeerID, targetZDO, methodName, parameters);
    }

    private void Route(long target, ZDOID zdo, string methodName, object[] parameters)
    {
        ZNet net = ZNet.instance;
        if (net == null) return;
        long sender = ZNet.GetUID();
        int hash = methodName.GetStableHashCode();
        foreach (ZNetPeer peer in net.GetTargetPeers(target))
        {
            net.RunAs(peer, () => Deliver(sender, zdo, hash, methodName, parameters ?? new object[0]));
        }
    }

    private void Deliver(long sender, ZDOID zdo, int hash, string methodName, object[] parameters)
    {
        if (zdo.IsNone())
        {
            if (_functions.TryGetValue(hash, out RpcMethod method)) method.Invoke(sender, methodName, parameters);
            return;
        }
        ZDO target = ZDOMan.instance?.GetZDO(zdo);
        ZNetView view = null;
        if (target != null && ZNetScene.instance != null) ZNetScene.instance.m_instances.TryGetValue(target, out view);
        if (view != null) view.HandleRoutedRPC(sender, hash, methodName, parameters);
    }
}

/// <summary>The network side of one object: its ZDO (made on Awake, owned by the current peer) and its RPCs,
/// which run on the ZDO's owner (or the peer named).</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;

    public bool m_persistent = true;
    public bool m_syncInitialScale;
    public ZDO m_zdo;
    private Dictionary<int, RpcMethod> _functions = new Dictionary<int, RpcMethod>();

    public void Awake()
    {
        _functions = new Dictionary<int, RpcMethod>();
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        // Every Awake makes a fresh ZDO owned by the current peer in this stub, and m_persistent
        // is never read. The game instead takes over an existing ZDO when it builds an object for
        // one, and stores the prefab, rotation and persistence in a new one.
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZNet.GetUID());
    }

    public void Register(string name, Action<long> f) { _functions[name.GetStableHashCode()] = new RpcMethod(f); }
    public void Register<T>(string name, Action<long, T> f) { _functions[name.GetStableHashCode()] = new RpcMethod(f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { _functions[name.GetStableHashCode()] = new RpcMethod(f); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { _functions[name.GetStableHashCode()] = new RpcMethod(f); }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { _functions[name.GetStableHashCode()] = new RpcMethod(f); }

    public void Unregister(string name)
    {
        _functions.Remove(name.GetStableHashCode());
    }

    /// <summary>Runs the RPC on the owner of this object's ZDO.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    /// <summary>Runs the RPC on the peer given, or on every peer for Everybody.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, int hash, string methodName, object[] parameters)
    {
        if (_functions.TryGetValue(hash, out RpcMethod method)) method.Invoke(sender, methodName, parameters);
    }
}
