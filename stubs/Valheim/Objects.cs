// Stand-in for the game's object database, prefab scene, networked object views and their data
// (ObjectDB, ZNetScene, ZNetView, ZDO, ZDOVars), its string hash and Utils (assembly_valheim).
// Nothing is networked: a ZDO is a plain store kept by its view.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same text gives the same number on every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

/// <summary>Values of one networked object, stored by the hash of their key.</summary>
public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    private T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out var v) && v is T t ? t : def;

    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
}

/// <summary>Hashes of the ZDO keys the plug-in writes.</summary>
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
}

/// <summary>An object's link to its ZDO, made when the object awakes.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;

    /// <summary>Drops the ZDO and destroys the object.</summary>
    public void Destroy()
    {
        m_zdo = null;
        Object.Destroy(gameObject);
    }
}

/// <summary>The game's prefabs, found by name.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs)
            if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        if (m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var go) && go != null) return go;
        foreach (var p in m_prefabs)
            if (p != null && p.name == name) return p;
        return null;
    }
}

/// <summary>The game's items and recipes.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    /// <summary>Raised at the end of Awake; the modding library's stand-in adds its items here.</summary>
    public static event System.Action OnAwake;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        OnAwake?.Invoke();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (var go in m_items)
            if (go != null && go.name == name) return go;
        return null;
    }
}

public static class Utils
{
    private static string s_saveDataPath;

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The object's name without the "(Clone)" a copy gets.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return cut >= 0 ? name.Substring(0, cut).TrimEnd() : name;
    }

    public static void SetSaveDataPath(string path) => s_saveDataPath = path;

    /// <summary>The first transform of that name below the given one, depth first.</summary>
    public static Transform FindChild(Transform aParent, string aName)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            var child = aParent.GetChild(i);
            if (child.name == aName) return child;
            var deeper = FindChild(child, aName);
            if (deeper != null) return deeper;
        }
        return null;
    }

    public static Camera GetMainCamera() => Camera.main;
}
