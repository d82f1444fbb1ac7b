// Plain stand-in for the game's networking (ZNet, ZDOs, network views, routed RPCs, packages),
// written from this project's calls. The world is single player: the local game is the server,
// every object is owned by the local session and every RPC is delivered to the local handlers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// ZNet.Awake points the static instances at itself and at a new ZDOMan and ZRoutedRpc, starts game
/// time at StartTime, and seeds the world generator from the world name's hash if no generator
/// exists yet. A ZNetView takes its ZDO from ZDOMan when it first wakes or is first asked for it,
/// and ZNetScene maps that ZDO back to the view, so RPCs aimed at a ZDOID reach that view's
/// handlers. Every handler is wrapped in an RpcMethod, which checks the argument count and types on
/// each call and throws ArgumentException on a mismatch. ZNet.OnDestroy clears the shared instances
/// only while it is still the current ZNet.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Seconds of game time when a session starts: the first morning of day 1 with 1200 s days.</summary>
    public const double StartTime = 1560.0;

    public bool m_isServer = true;
    public string m_worldName = "World";
    /// <summary>Game time is Time.time plus this offset; Awake starts it at StartTime, SetNetTime moves it.</summary>
    public double m_netTimeOffset;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public void Awake()
    {
        instance = this;
        m_netTimeOffset = StartTime - Time.time;
        new ZDOMan();
        new ZRoutedRpc();
        if (WorldGenerator.instance == null) WorldGenerator.Initialize(m_worldName.GetStableHashCode());
    }

    public void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;

    public double GetTimeSeconds() => Time.time + m_netTimeOffset;
    public DateTime GetTime() => new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));
    /// <summary>Sets the game time to the given seconds (it then runs on with Time.time).</summary>
    public void SetNetTime(double time) => m_netTimeOffset = time - Time.time;

    public List<ZNetPeer> GetConnectedPeers() => new List<ZNetPeer>(m_peers);
}

public class ZNetPeer
{
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
}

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

    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() * 397 ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte { None = 0, Portal = 1, SyncTransform = 2, Spawned = 3 }
}

/// <summary>A link from one ZDO to another, e.g. a creature spawner to the creature it spawned.</summary>
public class ZDOConnection
{
    public ZDOExtraData.ConnectionType m_type;
    public ZDOID m_target = ZDOID.None;

    public ZDOConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        m_type = type;
        m_target = target;
    }
}

/// <summary>Hashes of the ZDO keys the game itself uses.</summary>
public static class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_aliveTime = "alive_time".GetStableHashCode();
}

/// <summary>The networked state of one object: a key-value store per value type, keyed by the
/// stable hash of the key's name.</summary>
public class ZDO
{
    public ZDOID m_uid;

    bool m_valid = true;
    long m_owner;
    int m_prefab;
    ZDOConnection m_connection;

    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    public ZDO(ZDOID id) => m_uid = id;

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => m_owner = uid;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public ZDOConnection GetConnection() => m_connection;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) =>
        m_connection = type == ZDOExtraData.ConnectionType.None || target.IsNone() ? null : new ZDOConnection(type, target);

    // ---- setters ----
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value, okForNotOwner);
    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => m_strings[hash] = value ?? "";
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, ZDOID value) => m_zdoids[hash] = value;

    // ---- getters ----
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public ZDOID GetZDOID(int hash) => m_zdoids.TryGetValue(hash, out var v) ? v : ZDOID.None;

    public override string ToString() => "ZDO " + m_uid;
}

public class ZDOMan
{
    public static ZDOMan instance;
    static readonly long s_sessionID = new System.Random().NextInt64(1L, long.MaxValue);

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    uint m_nextUid = 1;

    public ZDOMan() => instance = this;

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++));
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Invalidate();
    }
}

/// <summary>One registered RPC handler: its argument types and a typed call.</summary>
internal sealed class RpcMethod
{
    readonly Type[] m_types;
    readonly Action<long, object[]> m_call;

    RpcMethod(Type[] types, Action<long, object[]> call)
    {
        m_types = types;
        m_call = call;
    }

    public static RpcMethod Of(Action<long> f) => new RpcMethod(Type.EmptyTypes, (s, a) => f(s));
    public static RpcMethod Of<T>(Action<long, T> f) => new RpcMethod(new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));
    public static RpcMethod Of<T, U>(Action<long, T, U> f) => new RpcMethod(new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1]));
    public static RpcMethod Of<T, U, V>(Action<long, T, U, V> f) =>
        new RpcMethod(new[] { typeof(T), typeof(U), typeof(V) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]));
    public static RpcMethod Of<T, U, V, B>(Action<long, T, U, V, B> f) =>
        new RpcMethod(new[] { typeof(T), typeof(U), typeof(V), typeof(B) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (B)a[3]));

    /// <summary>Calls the handler as if the arguments had crossed the network: a package arrives as a
    /// fresh reader at its start; an argument of another type than the handler takes is an error, as
    /// it would garble the real stream.</summary>
    public void Invoke(string name, long sender, object[] args)
    {
        args ??= Array.Empty<object>();
        if (args.Length != m_types.Length)
            throw new ArgumentException($"RPC {name}: {args.Length} arguments sent, the handler takes {m_types.Length}");
        var delivered = new object[args.Length];
        for (int i = 0; i < args.Length; i++)
        {
            object a = args[i];
            if (a is ZPackage pkg) a = new ZPackage(pkg.GetArray());
            if (a == null ? m_types[i].IsValueType : !m_types[i].IsInstanceOfType(a))
                throw new ArgumentException($"RPC {name}: argument {i} is {(a == null ? "null" : a.GetType().Name)}, the handler takes {m_types[i].Name}");
            delivered[i] = a;
        }
        m_call(sender, delivered);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public long m_id;
    readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();

    public ZRoutedRpc()
    {
        instance = this;
        m_id = ZDOMan.GetSessionID();
    }

    public long GetServerPeerID() => m_id;

    void Add(string name, RpcMethod m) => m_functions[name.GetStableHashCode()] = m;

    public void Register(string name, Action<long> f) => Add(name, RpcMethod.Of(f));
    public void Register<T>(string name, Action<long, T> f) => Add(name, RpcMethod.Of(f));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, RpcMethod.Of(f));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, RpcMethod.Of(f));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, RpcMethod.Of(f));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>Delivered at once when the target is everybody or this peer; other peers don't exist.
    /// A target ZDO routes to the handlers of that object's ZNetView.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != m_id) return;
        if (!targetZDO.IsNone())
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(targetZDO) : null;
            ZNetView nview = go != null ? go.GetComponent<ZNetView>() : null;
            if (nview != null) nview.HandleRPC(m_id, methodName, parameters);
            return;
        }
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var method))
            method.Invoke(methodName, m_id, parameters);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    /// <summary>While set, a waking ZNetView makes no ZDO (prefab copies that must not register).</summary>
    public static bool m_forceDisableInit;

    public bool m_persistent;

    public ZDO m_zdo;
    bool m_initDone;
    readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();

    public void Awake() => Init();

    /// <summary>Makes the ZDO once: on Awake, or earlier when a component woken first asks for it.</summary>
    void Init()
    {
        if (m_initDone) return;
        m_initDone = true;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(GetPrefabName().GetStableHashCode());
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        // The object is gone; its ZDO stays unless ZNetScene.Destroy removed it.
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO()
    {
        if (!m_initDone && gameObject != null && gameObject.activeInHierarchy) Init();
        return m_zdo;
    }

    public bool IsValid() => GetZDO() != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership()
    {
        if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
    public void ResetZDO() => m_zdo = null;

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy()
    {
        if (ZNetScene.instance != null) { ZNetScene.instance.Destroy(gameObject); return; }
        if (m_zdo != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
        UnityEngine.Object.Destroy(gameObject);
    }

    void Add(string name, RpcMethod m) => m_functions[name.GetStableHashCode()] = m;
    public void Register<T>(string name, Action<long, T> f) => Add(name, RpcMethod.Of(f));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, RpcMethod.Of(f));

    /// <summary>Sent to the object's owner, which is this session.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) { Debug.LogWarning("ZNetView: RPC " + method + " on an invalid view " + name); return; }
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) { Debug.LogWarning("ZNetView: RPC " + method + " on an invalid view " + name); return; }
        if (targetID != Everybody && targetID != ZDOMan.GetSessionID()) return;
        HandleRPC(ZDOMan.GetSessionID(), method, parameters);
    }

    public void HandleRPC(long sender, string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var m)) m.Invoke(method, sender, parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        IndexPrefabs();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Adds to the name index the prefabs listed since the last look.</summary>
    void IndexPrefabs()
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs.TryAdd(prefab.name.GetStableHashCode(), prefab);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out var prefab) && prefab != null) return prefab;
        IndexPrefabs();
        return m_namedPrefabs.TryGetValue(hash, out prefab) && prefab != null ? prefab : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    internal void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out var cur) && (cur == nview || cur == null)) m_instances.Remove(zdo);
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null ? FindInstance(zdo) : null;
    }

    public GameObject FindInstance(ZDO zdo) =>
        zdo != null && m_instances.TryGetValue(zdo, out var nview) && nview != null ? nview.gameObject : null;

    /// <summary>Destroys the object (at the end of the frame) and, when this session owns it, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView nview = go.GetComponent<ZNetView>();
        ZDO zdo = nview != null ? nview.m_zdo : null;
        if (zdo != null)
        {
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public bool IsAreaReady(Vector3 point) => true;
}

/// <summary>A binary writer and reader over one buffer.</summary>
public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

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
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int GetPos() => (int)m_stream.Position;
    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }
}
