// Stand-in for Valheim's network layer (assembly_valheim): ZDOID, ZDO, ZDOMan, ZNet (peers), ZNetView (RPCs),
// ZNetScene (prefabs, instances, world save and load), ZPackage (serialisation), ZSyncTransform, ZDOVars and
// GetStableHashCode. Written from what LoxWagon calls. All peers live in one process: they share the ZDOs, and an
// RPC is delivered at once to the object's instance with the caller's (local) peer id as sender.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class StringExtensionMethods
{
    /// <summary>Deterministic 32-bit FNV-1a hash of the string's UTF-16 code units (same value in every run).</summary>
    public static int GetStableHashCode(this string str)
    {
        uint h = 2166136261;
        foreach (char c in str) h = (h ^ c) * 16777619;
        return (int)h;
    }
}

public static partial class ZDOVars
{
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
    public static readonly int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetStableHashCode();
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A byte buffer with a read/write position; values are little-endian, strings UTF-8 with a length prefix.</summary>
public partial class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage v) => Write(v.GetArray());
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
    public void Write(ZDOID v) { Write(v.UserID); m_writer.Write(v.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), m_reader.ReadUInt32());

    public byte[] GetArray() => m_stream.ToArray();

    // The value kinds an RPC parameter or a ZDO value may have, in the order of their type codes.
    static readonly Type[] s_kinds = { typeof(int), typeof(long), typeof(float), typeof(bool), typeof(string), typeof(Vector3), typeof(Quaternion), typeof(ZDOID), typeof(byte[]), typeof(ZPackage) };
    internal static int KindOf(Type t) { int k = Array.IndexOf(s_kinds, t); if (k < 0) throw new ArgumentException("ZPackage can't carry a " + t); return k; }
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            default: throw new ArgumentException("ZPackage can't carry a " + o?.GetType());
        }
    }
    internal object ReadObject(int kind)
    {
        switch (kind)
        {
            case 0: return ReadInt();
            case 1: return ReadLong();
            case 2: return ReadSingle();
            case 3: return ReadBool();
            case 4: return ReadString();
            case 5: return ReadVector3();
            case 6: return ReadQuaternion();
            case 7: return ReadZDOID();
            case 8: return ReadByteArray();
            default: return ReadPackage();
        }
    }
    internal T Read<T>() => (T)ReadObject(KindOf(typeof(T)));
}

/// <summary>A networked object's data: typed values under int hashes, an owner peer, position, rotation, prefab.</summary>
public partial class ZDO
{
    public ZDOID m_uid;
    internal bool m_persistent = true;
    long m_owner;
    int m_prefab;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID id) { m_uid = id; }
    public bool IsValid() => ZDOMan.instance.GetZDO(m_uid) == this;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out object o) && o is T v ? v : def;
    public void Set(int hash, int v) => m_values[hash] = v;
    public void Set(int hash, long v) => m_values[hash] = v;
    public void Set(int hash, float v) => m_values[hash] = v;
    public void Set(int hash, bool v) => m_values[hash] = v ? 1 : 0; // a bool is kept as an int
    public void Set(int hash, string v) => m_values[hash] = v ?? "";
    public void Set(int hash, Vector3 v) => m_values[hash] = v;
    public void Set(int hash, Quaternion v) => m_values[hash] = v;
    public void Set(int hash, ZDOID v) => m_values[hash] = v;
    public void Set(int hash, byte[] v) => m_values[hash] = v;
    public void Set(string name, int v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, long v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, float v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, bool v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, string v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, Vector3 v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, Quaternion v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, ZDOID v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, byte[] v) => Set(name.GetStableHashCode(), v);
    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public long GetLong(int hash, long def = 0) => Get(hash, def);
    public float GetFloat(int hash, float def = 0) => Get(hash, def);
    public bool GetBool(int hash, bool def = false) => m_values.TryGetValue(hash, out object o) && o is int v ? v != 0 : def;
    public string GetString(int hash, string def = "") => Get(hash, def);
    public Vector3 GetVec3(int hash, Vector3 def) => Get(hash, def);
    public Quaternion GetQuaternion(int hash, Quaternion def) => Get(hash, def);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
    public byte[] GetByteArray(int hash, byte[] def = null) => Get(hash, def);
    public int GetInt(string name, int def = 0) => GetInt(name.GetStableHashCode(), def);
    public long GetLong(string name, long def = 0) => GetLong(name.GetStableHashCode(), def);
    public float GetFloat(string name, float def = 0) => GetFloat(name.GetStableHashCode(), def);
    public bool GetBool(string name, bool def = false) => GetBool(name.GetStableHashCode(), def);
    public string GetString(string name, string def = "") => GetString(name.GetStableHashCode(), def);
    public Vector3 GetVec3(string name, Vector3 def) => GetVec3(name.GetStableHashCode(), def);
    public Quaternion GetQuaternion(string name, Quaternion def) => GetQuaternion(name.GetStableHashCode(), def);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public byte[] GetByteArray(string name, byte[] def = null) => GetByteArray(name.GetStableHashCode(), def);

    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_owner); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation);
        pkg.Write(m_values.Count);
        foreach (var kv in m_values) { pkg.Write(kv.Key); pkg.Write(ZPackage.KindOf(kv.Value.GetType())); pkg.WriteObject(kv.Value); }
    }
    internal static ZDO Load(ZPackage pkg)
    {
        var zdo = new ZDO(pkg.ReadZDOID()) { m_owner = pkg.ReadLong(), m_prefab = pkg.ReadInt(), m_position = pkg.ReadVector3(), m_rotation = pkg.ReadQuaternion() };
        for (int n = pkg.ReadInt(); n > 0; n--) { int hash = pkg.ReadInt(); zdo.m_values[hash] = pkg.ReadObject(pkg.ReadInt()); }
        return zdo;
    }
}

/// <summary>Keeps every ZDO by id; the local peer's session id; the world save as bytes.</summary>
public partial class ZDOMan
{
    static ZDOMan s_instance;
    static long s_sessionID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public static ZDOMan instance { get { if (s_instance == null) _ = ZNet.instance; return s_instance; } }
    internal ZDOMan(long sessionID) { s_sessionID = sessionID; s_instance = this; }
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++));
        zdo.SetOwner(s_sessionID); zdo.SetPosition(position); zdo.SetPrefab(prefabHash);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    /// <summary>Removes the ZDO for good; only its owner may.</summary>
    public void DestroyZDO(ZDO zdo) { if (zdo.IsOwner()) m_objectsByID.Remove(zdo.m_uid); }
    /// <summary>Sends the ZDO to a peer now. Every peer of this process already reads the same ZDO, so nothing is queued.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }

    /// <summary>The world file: every persistent ZDO with its values.</summary>
    internal byte[] SaveWorld()
    {
        var pkg = new ZPackage();
        ZDO[] zdos = m_objectsByID.Values.Where(z => z.m_persistent).ToArray();
        pkg.Write(zdos.Length);
        foreach (ZDO zdo in zdos) zdo.Save(pkg);
        return pkg.GetArray();
    }
    /// <summary>Drops the persistent ZDOs and reads them back from a world file. A ZDO whose owner is gone passes to the local peer.</summary>
    internal List<ZDO> LoadWorld(byte[] world)
    {
        foreach (ZDO zdo in m_objectsByID.Values.Where(z => z.m_persistent).ToList()) m_objectsByID.Remove(zdo.m_uid);
        var pkg = new ZPackage(world);
        var loaded = new List<ZDO>();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            ZDO zdo = ZDO.Load(pkg);
            if (!ZNet.instance.IsPeer(zdo.GetOwner())) zdo.SetOwner(s_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
            loaded.Add(zdo);
        }
        return loaded;
    }
}

/// <summary>The session: the local peer and the peers that joined (all in this process).</summary>
public partial class ZNet : MonoBehaviour
{
    static ZNet s_instance;
    readonly List<long> m_peers = new List<long>();
    public static ZNet instance => s_instance != null ? s_instance : new GameObject("_ZNet").AddComponent<ZNet>();

    void Awake()
    {
        if (s_instance != null && s_instance != this) { Destroy(this); return; }
        s_instance = this;
        if (ZDOMan.GetSessionID() == 0) new ZDOMan(NewPeerID());
        m_peers.Add(ZDOMan.GetSessionID());
    }
    long NewPeerID() => (uint)("peer" + m_peers.Count).GetStableHashCode() | 1L << 32;
    public DateTime GetTime() => new DateTime((long)(Time.timeAsDouble * TimeSpan.TicksPerSecond));
    /// <summary>A second player connects; returns its peer id, which can then own ZDOs (zdo.SetOwner(id)).</summary>
    public long AddRemotePeer() { long id = NewPeerID(); m_peers.Add(id); return id; }
    internal bool IsPeer(long uid) => m_peers.Contains(uid);
}

/// <summary>Ties a GameObject to its ZDO; holds the object's RPC handlers.</summary>
public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    public static bool m_forceDisableInit;
    public static ZDO m_initZDO;
    /// <summary>Saved with the world (the stand-in's default; a player sets false).</summary>
    public bool m_persistent = true;
    ZDO m_zdo;
    readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    void Awake()
    {
        if (m_forceDisableInit) return;
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.m_persistent = m_persistent;
        }
        ZNetScene.s_instances[m_zdo] = this;
    }
    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.s_instances.TryGetValue(m_zdo, out ZNetView v) && v == this) ZNetScene.s_instances.Remove(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    /// <summary>Removes the object and its ZDO (as when a piece is removed).</summary>
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, p.Read<T>());
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, p) => { T a = p.Read<T>(); f(s, a, p.Read<U>()); };

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
    /// <summary>Serialises the parameters and runs the handler registered on the instance of this object's ZDO,
    /// with the local peer as sender. Every peer shares that instance here, so the target only names who is meant.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (m_zdo == null) { Debug.LogWarning("ZNetView: RPC " + method + " on an object without a ZDO"); return; }
        var pkg = new ZPackage();
        foreach (object o in parameters) pkg.WriteObject(o);
        ZNetView view = ZNetScene.s_instances.TryGetValue(m_zdo, out ZNetView v) && v ? v : this;
        if (!view.m_functions.TryGetValue(method.GetStableHashCode(), out var f)) { Debug.LogWarning("ZNetView: no RPC handler " + method + " on " + view.name); return; }
        try { f(ZDOMan.GetSessionID(), new ZPackage(pkg.GetArray())); }
        catch (Exception e) { Debug.LogException(e); }
    }
}

/// <summary>The network prefabs by name hash, the live instances by ZDO, and the world save.</summary>
public partial class ZNetScene : MonoBehaviour
{
    internal static readonly Dictionary<ZDO, ZNetView> s_instances = new Dictionary<ZDO, ZNetView>();
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    /// <summary>Instantiates the ZDO's prefab at its pose; the new ZNetView takes the ZDO (m_initZDO).</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) { Debug.LogWarning("ZNetScene: no prefab " + zdo.GetPrefab() + " for " + zdo.m_uid); return null; }
        ZNetView.m_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate<GameObject>(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        if (FindInstance(zdo) == null) Debug.LogWarning("ZNetScene: " + go.name + " did not take its ZDO " + zdo.m_uid);
        return go;
    }
    public GameObject FindInstance(ZDOID id) { ZDO zdo = ZDOMan.instance.GetZDO(id); ZNetView view = zdo == null ? null : FindInstance(zdo); return view != null ? view.gameObject : null; }
    public ZNetView FindInstance(ZDO zdo) => s_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    /// <summary>Destroys a networked object; its owner removes its ZDO too.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            s_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Saves the world (every persistent ZDO, as a file would keep it), destroys their instances, loads the
    /// file back and recreates each object through CreateObject. Returns how many objects were rebuilt.</summary>
    public static int SaveAndReload()
    {
        byte[] world = ZDOMan.instance.SaveWorld();
        foreach (var kv in s_instances.Where(kv => kv.Key.m_persistent).ToList())
        {
            if (kv.Value) UnityEngine.Object.DestroyImmediate(kv.Value.gameObject);
            s_instances.Remove(kv.Key);
        }
        int rebuilt = 0;
        foreach (ZDO zdo in ZDOMan.instance.LoadWorld(world))
            if (instance.CreateObject(zdo) != null) rebuilt++;
        return rebuilt;
    }
}

/// <summary>Keeps a networked object's transform in its ZDO: the owner writes it, the others read it.</summary>
public partial class ZSyncTransform : MonoBehaviour
{
    ZNetView m_nview;
    Rigidbody m_body;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); }
    void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) OwnerSync(); else ClientSync();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
        if (m_body == null) return;
        zdo.Set(ZDOVars.s_bodyVelHash, m_body.linearVelocity);
        zdo.Set(ZDOVars.s_bodyAVelHash, m_body.angularVelocity);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ClientSync()
    {
        ZDO zdo = m_nview.GetZDO();
        transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
    }
}
