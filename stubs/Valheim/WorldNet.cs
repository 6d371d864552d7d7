// Stand-in for the game (Valheim): the network layer of one local peer (ZNet, ZDO data, ZNetView, routed RPCs, ZPackage).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same hash in every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class ZNet : MonoBehaviour
{
    // The local peer's id; another peer is any other nonzero id (see ZRoutedRpc.HandleRoutedRPC).
    public const long LocalUID = 1001L;
    public static ZNet instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static long GetUID() => LocalUID;
    // Network time runs with the game clock (it stands still while the game is paused).
    public double GetTimeSeconds() => Time.time;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;

    public static ZDOID Parse(string text)
    {
        string[] parts = text.Split(':');
        return new ZDOID(long.Parse(parts[0], CultureInfo.InvariantCulture), uint.Parse(parts[1], CultureInfo.InvariantCulture));
    }
}

// Key-value data of a networked object. Keys are hashed as in the game, so a string key and its
// GetStableHashCode() name the same value; each value type has its own table (an int key is not a float key).
public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly int m_prefab;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, int prefab, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_owner = owner;
    }

    public int GetPrefab() => m_prefab;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public void Set(int hash, ZDOID value) => m_values[hash] = value;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
}

// Gives a live object its ZDO (owned by the local peer) when it wakes, unless m_forceDisableInit is set
// (then it stays without one: IsValid() is false). ZNetScene.FindInstance finds it by the ZDO's id.
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private static uint s_nextId;
    public bool m_persistent = true;
    private ZDO m_zdo;
    private string m_prefabName;

    private void Awake()
    {
        m_zdo = null;
        m_prefabName = StripClone(gameObject.name);
        if (m_forceDisableInit) return;
        m_zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++s_nextId), m_prefabName.GetStableHashCode(), ZNet.GetUID());
        ZNetScene.s_instances[m_zdo.m_uid] = this;
    }

    private void OnDestroy() => ResetZDO();

    internal void ResetZDO()
    {
        if (m_zdo != null) ZNetScene.s_instances.Remove(m_zdo.m_uid);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZNet.GetUID()); }
    public string GetPrefabName() => m_prefabName ?? StripClone(gameObject.name);

    internal static string StripClone(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i).TrimEnd() : name;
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

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(string value) => m_writer.Write(value ?? "");
    public void Write(int value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(Vector3 value) { m_writer.Write(value.x); m_writer.Write(value.y); m_writer.Write(value.z); }
    public void Write(ZDOID value) { m_writer.Write(value.UserID); m_writer.Write(value.ID); }

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}

// Routed RPCs between peers. This process is one peer (id ZNet.GetUID()); a call prints "[rpc] name sent", and one to Everybody or to
// that id reaches its handler at once, with the sender's id first. HandleRoutedRPC is the host's way in
// for calls from other peers.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_id = ZNet.GetUID();
    }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name] = f;
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Console.WriteLine($"[rpc] {methodName} sent to {(targetPeerID == Everybody ? "everybody" : targetPeerID.ToString())}");
        if (targetPeerID == Everybody || targetPeerID == m_id)
            HandleRoutedRPC(m_id, methodName, parameters);
    }

    // Host-facing: delivers methodName as if peer senderId had sent it. Each argument is converted to
    // the handler's parameter type; strings are parsed ("x,y,z" for a Vector3, "user:id" for a ZDOID,
    // invariant numbers). Returns false when no handler has that name; throws on a wrong argument count.
    public bool HandleRoutedRPC(long senderId, string methodName, params object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName, out Delegate f)) return false;
        ParameterInfo[] types = f.GetType().GetMethod("Invoke").GetParameters();
        parameters ??= new object[0];
        if (parameters.Length != types.Length - 1)
            throw new ArgumentException($"{methodName} takes {types.Length - 1} arguments, got {parameters.Length}");
        object[] args = new object[types.Length];
        args[0] = senderId;
        for (int i = 1; i < types.Length; i++) args[i] = Convert(parameters[i - 1], types[i].ParameterType);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        return true;
    }

    private static object Convert(object value, Type type)
    {
        if (value == null || type.IsInstanceOfType(value)) return value;
        if (value is string s)
        {
            if (type == typeof(Vector3))
            {
                string[] p = s.Split(',');
                return new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture),
                    float.Parse(p[2], CultureInfo.InvariantCulture));
            }
            if (type == typeof(ZDOID)) return ZDOID.Parse(s);
            if (type.IsEnum) return Enum.Parse(type, s, true);
        }
        return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}

// The scene's prefab list and live networked objects. Awake takes the whole vanilla catalogue
// (VanillaPrefabs.Create); Jotunn adds its prefabs to m_prefabs / m_namedPrefabs.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal static readonly Dictionary<ZDOID, ZNetView> s_instances = new Dictionary<ZDOID, ZNetView>();
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        VanillaPrefabs.Create();
        foreach (GameObject prefab in VanillaPrefabs.Prefabs)
        {
            m_prefabs.Add(prefab);
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        return m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);
    }

    public GameObject FindInstance(ZDOID id) => s_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;

    // Removes a networked object for every peer: its ZDO goes at once, the object at the end of the frame.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null) view.ResetZDO();
        UnityEngine.Object.Destroy(go);
    }

    public bool InLoadingScreen() => false;
    public bool IsAreaReady(Vector3 point) => true;
}
