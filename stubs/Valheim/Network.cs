// Stand-in for the game (Valheim), not the game's code: networked objects in one local world.
// ZDOs hold each object's typed values; ZNetScene makes objects from them and can make them again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// FNV-1a over the UTF-16 code units: the same value in every process.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    internal bool m_valid = true;
    public string m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation;
    public long m_owner;

    public bool IsValid() => m_valid;
    public void SetOwner(long uid) => m_owner = uid;

    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;

    /// <summary>
    /// All types share one map, so setting a string under a hash replaces an int stored there, and
    /// GetInt then gives its default; the game's ZDO keeps each type apart, so both values would be
    /// kept.
    /// </summary>
    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID = new System.Random().Next(1, int.MaxValue);
    private readonly List<ZDO> m_objects = new List<ZDO>();

    public long GetSessionID() => m_sessionID;

    public List<ZDO> GetAllZDOs() => m_objects.ToList();

    public ZDO CreateNewZDO(Vector3 position, Quaternion rotation, string prefab)
    {
        var zdo = new ZDO { m_position = position, m_rotation = rotation, m_prefab = prefab, m_owner = m_sessionID };
        m_objects.Add(zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objects.Remove(zdo);
    }
}

/// <summary>
/// The local game hosts its world.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake() => instance = this;

    /// <summary>
    /// Always true in this stub; the game's ZNet answers whether this instance hosts, which is
    /// false on a client.
    /// </summary>
    public bool IsServer() => true;
}

/// <summary>
/// Wakes before the other components of its object (it is first on every networked prefab).
/// </summary>
public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, transform.rotation, Utils.GetPrefabName(gameObject));
        m_initZDO = null;
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (ZNetScene.instance != null && m_zdo != null)
        {
            ZNetScene.instance.m_instances.Remove(m_zdo);
        }
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.instance.GetSessionID());
        }
    }

    /// <summary>
    /// Ends the ZDO at once; the object goes at the end of the frame.
    /// </summary>
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.m_prefab);
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_initZDO = zdo;
        return Instantiate(prefab, zdo.m_position, zdo.m_rotation);
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        // The ZDO is ended whoever owns it; the game's ZNetScene.Destroy ends it only when this
        // peer is the owner.
        if (view != null && view.GetZDO() != null)
        {
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Removes the live networked objects and makes them again from their ZDOs, as when the area
    /// is left and entered again.
    /// </summary>
    public void Reload()
    {
        foreach (ZNetView view in m_instances.Values.ToList())
        {
            DestroyImmediate(view.gameObject);
        }
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            CreateObject(zdo);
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

    public ZPackage(string base64) : this()
    {
        m_writer.Write(Convert.FromBase64String(base64));
        m_stream.Position = 0;
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();

    public string GetBase64() => Convert.ToBase64String(m_stream.ToArray());
}
