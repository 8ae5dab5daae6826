// Stand-in for Valheim's network layer (ZNet, ZDO, ZDOMan, ZNetView, ZRoutedRpc, ZPackage, ZNetScene):
// one machine is server and client; ZDOs keep values in memory, RPCs reach the handlers registered here at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        int a = 5381;
        int b = a;
        for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
        {
            a = ((a << 5) + a) ^ str[i];
            if (i == str.Length - 1 || str[i + 1] == '\0')
            {
                break;
            }
            b = ((b << 5) + b) ^ str[i + 1];
        }
        return a + b * 1566083941;
    }
}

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

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public struct SimulationDistance
{
    public SimulationDistance(int area, int distant)
    {
        m_area = area;
        m_distant = distant;
    }

    public int m_area;
    public int m_distant;
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        None,
        Portal,
        SyncTransform,
        Spawned
    }
}

public class ZDO
{
    public ZDOID m_uid;
    internal ZNetView m_view;
    private Vector3 m_position;
    private int m_prefab;
    private long m_owner;
    // The game keeps each value type apart: an int and a string under one name are two values.
    private readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();
    private ZDOExtraData.ConnectionType m_connectionType;
    private ZDOID m_connection;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    /// <summary>
    /// Whenever a view is attached, this reads the view's transform, so a moved object reports its
    /// new place at once. In the game the ZDO keeps its own stored position, which changes only
    /// through SetPosition.
    /// </summary>
    public Vector3 GetPosition() => m_view ? m_view.transform.position : m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Vector2i GetSector()
    {
        Vector3 p = GetPosition();
        return new Vector2i(Mathf.FloorToInt((p.x + ZoneSystem.c_ZoneSize / 2f) / ZoneSystem.c_ZoneSize), Mathf.FloorToInt((p.z + ZoneSystem.c_ZoneSize / 2f) / ZoneSystem.c_ZoneSize));
    }
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool HasOwner() => m_owner != 0;
    public ZDOID GetZDOID() => m_uid;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        m_connectionType = type;
        m_connection = target;
    }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => type == m_connectionType ? m_connection : ZDOID.None;

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue((typeof(T), hash), out object v) && v is T t ? t : defaultValue;
    private void Put<T>(int hash, T value) => m_values[(typeof(T), hash)] = value;

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_attackers = "attackers".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_spawnTime = "spawn_time".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
}

public class ZDOMan
{
    private static long s_sessionID = 1 + (DateTime.Now.Ticks & 0x3FFFFFFF);
    private uint m_nextUid = 1;

    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null && m_objectsByID.Remove(zdo.m_uid) && zdo.m_view)
        {
            UnityEngine.Object.Destroy(zdo.m_view.gameObject);
        }
    }

    /// <summary>
    /// Only the area ring is searched here, and distantObjects is never filled; the game also adds
    /// the distant objects of the wider ring to that list. A sector counts here when it is fewer
    /// than m_area sectors away on both axes, so with m_area 1 only the centre sector is searched.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> objects, List<ZDO> distantObjects = null)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i s = zdo.GetSector();
            if (Math.Abs(s.x - sector.x) < distance.m_area && Math.Abs(s.y - sector.y) < distance.m_area)
            {
                objects.Add(zdo);
            }
        }
    }

    /// <summary>
    /// Every match comes back from one call, which always returns true with index set to the object
    /// count. The game walks its sectors over several calls and returns false until it has seen
    /// them all, so a caller's loop ends after its first pass here.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.GetPrefab() == hash)
            {
                zdos.Add(zdo);
            }
        }
        index = m_objectsByID.Count;
        return true;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public ZDOID m_characterID;
    public string m_playerName;

    public Vector3 GetRefPos() => m_refPos;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double m_netTime = 2040.0;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null)
        {
            new ZDOMan();
        }
        if (ZRoutedRpc.instance == null)
        {
            new ZRoutedRpc();
        }
    }

    // The scene's objects are awake: the server loads its world.
    private void Start() => ServerLoadWorld();

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld()
    {
    }

    public bool IsServer() => true;
    public static long GetUID() => ZDOMan.GetSessionID();
    public DateTime GetTime() => new DateTime((long)(m_netTime * 10000000.0));
    public double GetTimeSeconds() => m_netTime;
    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid == uid)
            {
                return peer;
            }
        }
        return null;
    }
}

internal static class Rpc
{
    public static void Call(Delegate handler, long sender, object[] args)
    {
        ParameterInfo[] ps = handler.Method.GetParameters();
        var values = new object[ps.Length];
        values[0] = sender;
        for (int i = 1; i < ps.Length; i++)
        {
            object v = i - 1 < args.Length ? args[i - 1] : null;
            Type t = ps[i].ParameterType;
            if (v != null && !t.IsInstanceOfType(v) && v is IConvertible)
            {
                v = Convert.ChangeType(v, t);
            }
            values[i] = v;
        }
        try
        {
            handler.DynamicInvoke(values);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}

public class ZRoutedRpc
{
    public static long Everybody = 0L;
    public static ZRoutedRpc instance;
    public readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public long GetServerPeerID() => ZDOMan.GetSessionID();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    /// <summary>
    /// targetPeerID is ignored here: the handler registered under the name runs at once on this
    /// machine, with this session as sender, and a name with no handler does nothing. The game
    /// sends the call across the network to the target peer.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
        {
            Rpc.Call(f, ZDOMan.GetSessionID(), parameters);
        }
    }
}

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

    public ZPackage(string base64) : this(Convert.FromBase64String(base64 ?? ""))
    {
    }

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)m_stream.Length;

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");

    public void Write(Vector2i v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());
}

public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_distant;
    public ZDO m_zdo;
    private bool m_ready;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        Init();
    }

    private void Init()
    {
        if (m_ready || m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        m_ready = true;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.m_view = this;
        if (ZNetScene.instance)
        {
            ZNetScene.instance.m_instances[m_zdo] = this;
        }
    }

    private void OnDestroy()
    {
        if (m_zdo == null)
        {
            return;
        }
        if (ZNetScene.instance)
        {
            ZNetScene.instance.m_instances.Remove(m_zdo);
        }
        if (!m_persistent)
        {
            ZDOMan.instance?.DestroyZDO(m_zdo);
        }
    }

    public ZDO GetZDO()
    {
        if (!m_ready && this && gameObject.activeInHierarchy)
        {
            Init();
        }
        return m_zdo;
    }

    public bool IsValid() => GetZDO() != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }


    public void Destroy()
    {
        if (m_zdo != null)
        {
            ZDOMan.instance?.DestroyZDO(m_zdo);
        }
        UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    /// <summary>
    /// As with routed calls, targetID is ignored here, and the handler runs at once, and only if
    /// this view has a ZDO. The game sends the call through the network to the target peers.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid() && m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
        {
            Rpc.Call(f, ZDOMan.GetSessionID(), parameters);
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject found) && found)
        {
            return found;
        }
        foreach (List<GameObject> list in new[] { m_prefabs, m_nonNetViewPrefabs })
        {
            foreach (GameObject go in list)
            {
                if (go && go.name.GetStableHashCode() == hash)
                {
                    m_namedPrefabs[hash] = go;
                    return go;
                }
            }
        }
        return null;
    }


    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    public bool IsPrefabZDOValid(ZDO zdo) => zdo != null && GetPrefab(zdo.GetPrefab()) != null;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO());
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }
}
