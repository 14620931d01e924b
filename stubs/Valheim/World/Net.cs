// Stand-in for the game's network classes (ZNet, ZDO, ZDOMan, ZNetView, ZNetScene, ZPackage) (Valheim), not the real ones: one client, all in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public partial struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;

    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }

    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2s o && Equals(o);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial struct SimulationDistance
{
    public int NearSimulationDistance;
    public int TotalSimulationDistance;
    public bool IsClassic;
}

// Keys of the ZDO values the mod reads and writes.
public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
}

// A ZDO stores what is set: values by key hash (a string key is its stable hash), one store per value type.
public partial class ZDO
{
    public ZDOID m_uid;
    public bool Persistent;
    public uint DataRevision { get; set; }

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    internal bool m_valid = true;
    private readonly Dictionary<Type, Dictionary<int, object>> m_data = new Dictionary<Type, Dictionary<int, object>>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool IsValid() => m_valid;

    private T Read<T>(int hash, T defaultValue) =>
        m_data.TryGetValue(typeof(T), out var d) && d.TryGetValue(hash, out var v) ? (T)v : defaultValue;

    private void Write<T>(int hash, T value)
    {
        if (!m_data.TryGetValue(typeof(T), out var d)) m_data[typeof(T)] = d = new Dictionary<int, object>();
        d[hash] = value;
        DataRevision++;
    }

    public void Set(int hash, int value) => Write(hash, value);
    public void Set(int hash, long value) => Write(hash, value);
    public void Set(int hash, float value) => Write(hash, value);
    public void Set(int hash, bool value) => Write(hash, value ? 1 : 0);
    public void Set(int hash, string value) => Write(hash, value);
    public void Set(int hash, Vector3 value) => Write(hash, value);
    public void Set(int hash, byte[] value) => Write(hash, value);
    public void Set(string key, int value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, long value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, bool value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, string value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, Vector3 value) => Set(key.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Read(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Read(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Read(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Read(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Read(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Read(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Read(hash, defaultValue);
    public int GetInt(string key, int defaultValue = 0) => GetInt(key.GetStableHashCode(), defaultValue);
    public long GetLong(string key, long defaultValue = 0L) => GetLong(key.GetStableHashCode(), defaultValue);
    public bool GetBool(string key, bool defaultValue = false) => GetBool(key.GetStableHashCode(), defaultValue);
    public string GetString(string key, string defaultValue = "") => GetString(key.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string key, Vector3 defaultValue) => GetVec3(key.GetStableHashCode(), defaultValue);

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public override string ToString() => m_uid.ToString();
}

// Keeps every ZDO of the world in memory; this client is the only peer.
public partial class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private uint m_nextUid = 1;
    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan()
    {
        instance = this;
        s_sessionID = new System.Random().Next(1, int.MaxValue);
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_valid = false;
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    /// <summary>
    /// The body is empty here because there are no peers; in the game it queues the ZDO to be sent
    /// to the other peers at once.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }

    internal IEnumerable<ZDO> All() => m_objectsByID.Values;

    // One pass over every ZDO; returns true when the search is done.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // A second call returns true at once because index is already 1. In the game, index walks
        // the sectors a few at a time over several calls, and the method returns false until the
        // last sector is searched.
        if (index > 0) return true;
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        index = 1;
        return true;
    }

    /// <summary>
    /// distantObjects is never filled in this stub; the game's version also adds the sector's
    /// distant objects to it.
    /// </summary>
    private void FindObjects(Vector2s sector, List<ZDO> sectorObjects, List<ZDO> distantObjects)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetSector() == sector) sectorObjects.Add(zdo);
    }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private Vector3 m_referencePosition;
    private string m_worldName = "StandInWorld";
    private long m_worldUID = 1234567890L;

    private void Awake()
    {
        instance = this;
        new ZDOMan();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
    }

    private void Update()
    {
        if (Player.m_localPlayer != null) m_referencePosition = Player.m_localPlayer.transform.position;
    }

    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
    /// <summary>
    /// Always true in this stub, where the one client is also the host; in the game, a client
    /// joined to a dedicated server gets false here.
    /// </summary>
    public bool IsServer() => true;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Time.time);
    public Vector3 GetReferencePosition() => m_referencePosition;
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance
    {
        NearSimulationDistance = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2,
        TotalSimulationDistance = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2,
        IsClassic = true
    };
}

// Ties a GameObject to its ZDO: a new ZDO owned by this client for an instantiated prefab,
// or the ZDO that ZNetScene loads it from. It sets itself up before any other component of its
// object reads it (as the game orders its scripts), whatever the component order.
public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;

    public bool m_persistent;
    private ZDO m_zdo;
    private bool m_initDone;

    private void Awake() => Init();

    private void Init()
    {
        if (m_initDone || m_forceDisableInit || ZDOMan.instance == null || !gameObject.activeInHierarchy) return;
        m_initDone = true;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo, this);
    }

    public bool IsValid() => GetZDO() != null && m_zdo.IsValid();

    public ZDO GetZDO()
    {
        if (!m_initDone) Init();
        return m_zdo;
    }

    public void ResetZDO() => m_zdo = null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
}

// Holds the prefabs and the loaded instances: each frame it writes owned instances' transforms to their
// ZDOs, creates the ZDOs of the active area that have no instance and unloads the ones outside it.
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        VanillaPrefabs.AddCreatures(m_prefabs);
        VanillaPrefabs.AddItems(m_prefabs);
        VanillaPrefabs.AddPieces(m_prefabs);
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    // Prefabs added to m_prefabs later are found by name too.
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        prefab = m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);
        if (prefab != null) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, view)) m_instances.Remove(zdo);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null) UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    // Removes the object and its ZDO.
    public void Destroy(GameObject go)
    {
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        Vector2s a = ZoneSystem.GetZone(point), b = ZoneSystem.GetZone(refPoint);
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        return Math.Abs(a.x - b.x) <= area && Math.Abs(a.y - b.y) <= area;
    }

    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point);

    private void LateUpdate()
    {
        if (ZDOMan.instance == null || ZNet.instance == null) return;
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
            if (kv.Value != null && kv.Key.IsOwner())
            {
                kv.Key.SetPosition(kv.Value.transform.position);
                kv.Key.SetRotation(kv.Value.transform.rotation);
            }
        Vector3 center = ZNet.instance.GetReferencePosition();
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        foreach (ZDO zdo in ZDOMan.instance.All())
            if (InActiveArea(zdo.GetPosition(), center)) m_tempCurrentObjects.Add(zdo);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentFarObjects)
    {
        foreach (ZDO zdo in currentNearObjects) CreateObject(zdo);
        foreach (ZDO zdo in currentFarObjects) CreateObject(zdo);
    }

    private void CreateObject(ZDO zdo)
    {
        if (!zdo.IsValid() || m_instances.TryGetValue(zdo, out ZNetView known) && known != null) return;
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return;
        ZNetView.m_initZDO = zdo;
        try { UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
    }

    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentFarObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentFarObjects);
        foreach (KeyValuePair<ZDO, ZNetView> kv in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (kv.Value == null) m_instances.Remove(kv.Key);
            else if (!keep.Contains(kv.Key))
            {
                m_instances.Remove(kv.Key);
                kv.Value.ResetZDO();
                UnityEngine.Object.Destroy(kv.Value.gameObject);
            }
        }
    }
}

// Byte buffer the game serialises inventories and other data into.
public partial class ZPackage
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

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");

    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
}
