// Stand-in for the Unity engine's Object, GameObject, Component, Transform and Behaviour
// (UnityEngine.dll): a plain scene of objects with a real hierarchy, components, activation,
// destruction and cloning; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine;

public enum FindObjectsSortMode { None, InstanceID }
public enum FindObjectsInactive { Exclude, Include }
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

public class Object
{
    private static int _nextId;
    [NonSerialized] private readonly int _id = Interlocked.Increment(ref _nextId);
    [NonSerialized] private string _name = "";
    [NonSerialized] internal bool _destroyed;

    public string name { get => GetName(); set => SetName(value); }
    internal virtual string GetName() => _name;
    internal virtual void SetName(string value) => _name = value;
    public int GetInstanceID() => _id;
    public override string ToString() => $"{name} ({GetType().FullName})";

    // A destroyed object equals null, as the engine's objects do.
    public static bool operator ==(Object x, Object y)
    {
        bool xNull = x is null || x._destroyed, yNull = y is null || y._destroyed;
        if (xNull || yNull) return xNull && yNull;
        return ReferenceEquals(x, y);
    }
    public static bool operator !=(Object x, Object y) => !(x == y);
    public static implicit operator bool(Object o) => !(o == null);
    public override bool Equals(object o) => ReferenceEquals(this, o);
    public override int GetHashCode() => _id;

    /// Takes the object out at once: a GameObject with its children and components, a component
    /// off its GameObject. Both run OnDisable/OnDestroy as the engine does.
    public static void Destroy(Object obj) => DestroyImmediate(obj);
    public static void DestroyImmediate(Object obj)
    {
        if (obj is null || obj._destroyed) return;
        switch (obj)
        {
            case GameObject go: go.DestroyTree(); break;
            case Transform: break; // a transform goes only with its GameObject
            case Component c: c.gameObject.RemoveComponent(c); break;
            default: obj._destroyed = true; break;
        }
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object
        => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
    /// <summary>
    /// With FindObjectsSortMode.None, the result follows GameObject creation order and, within each
    /// object, component order, whereas Unity promises no order for None.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
    {
        var found = new List<T>();
        foreach (GameObject go in GameObject.Live.ToArray())
        {
            if (go._destroyed || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
            if (go is T g) found.Add(g);
            foreach (Component c in go.Components) if (c is T t) found.Add(t);
        }
        if (sort == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
        return found.ToArray();
    }

    public static T Instantiate<T>(T original) where T : Object
    {
        if (original is not GameObject && original is not Component) return (T)CloneAsset(original);
        Transform src = Source(original).transform;
        return Clone(original, null, src.position, src.rotation);
    }
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        Transform src = Source(original).transform;
        if (worldPositionStays) return Clone(original, parent, src.position, src.rotation);
        return Clone(original, parent, null, null);
    }
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        => Clone(original, null, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        => Clone(original, parent, position, rotation);

    private static GameObject Source(Object o) => o as GameObject ?? ((Component)o).gameObject;

    // Copies the whole tree first (no callbacks), then places it, then wakes what is active.
    private static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
    {
        GameObject src = Source(original);
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var pairs = new List<(Component, Component)>();
        GameObject root = CopyTree(src, map, pairs);
        root.name = src.name + "(Clone)";
        foreach (var (from, to) in pairs) CopyFields(from, to, map);
        if (parent != null) root.transform.Attach(parent);
        if (position.HasValue) root.transform.position = position.Value;
        if (rotation.HasValue) root.transform.rotation = rotation.Value;
        GameObject.WakeTree(root);
        return (T)map[original];
    }

    private static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
    {
        var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
        go._activeSelf = src._activeSelf;
        map[src] = go;
        Transform st = src.transform, t = go.transform;
        map[st] = t;
        t._localPosition = st._localPosition; t._localRotation = st._localRotation; t._localScale = st._localScale;
        foreach (Component c in src.Components)
        {
            if (c is Transform) continue;
            var copy = (Component)Activator.CreateInstance(c.GetType(), true);
            go.AddRaw(copy);
            map[c] = copy;
            pairs.Add((c, copy));
        }
        foreach (Transform child in st._children.ToArray())
            CopyTree(child.gameObject, map, pairs).transform.Attach(t);
        return go;
    }

    private static Object CloneAsset(Object original)
    {
        Object copy = original is Material m ? new Material(m) : (Object)Activator.CreateInstance(original.GetType(), true);
        if (original is not Material) CopyFields(original, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy });
        copy.name = original.name + "(Clone)";
        return copy;
    }

    /// Copies every instance field (public and private, along the class chain) except readonly
    /// and [NonSerialized] ones, which keep what the copy's constructor gave them.
    internal static void CopyFields(object from, object to, Dictionary<object, object> map)
    {
        // Unity's Instantiate copies only serialized fields (public or [SerializeField]) and
        // leaves the rest at what the new object's initializers give, but this copies private
        // fields too. A field whose type Unity does not serialize, such as a Dictionary, ends up
        // shared between original and clone.
        for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
#pragma warning disable SYSLIB0050 // NotSerialized marks the fields the clone leaves alone
                if ((f.Attributes & (FieldAttributes.NotSerialized | FieldAttributes.InitOnly)) != 0) continue;
                f.SetValue(to, CopyValue(f.GetValue(from), map));
            }
    }

    // References into the cloned tree point at the clones; lists and arrays are new containers;
    // [Serializable] data classes are deep-copied; any other reference is shared.
    private static object CopyValue(object v, Dictionary<object, object> map)
    {
        if (v is null || v is string) return v;
        if (v is Object o) return map.TryGetValue(o, out object c) ? c : o;
        Type t = v.GetType();
        if (t.IsValueType) return v;
        if (v is Array a && t.GetArrayRank() == 1)
        {
            Array copy = Array.CreateInstance(t.GetElementType(), a.Length);
            for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
            return copy;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(t);
            foreach (object e in (IList)v) list.Add(CopyValue(e, map));
            return list;
        }
        // A [Serializable] instance reached twice is copied once through map, so shared references
        // stay shared in the clone. Unity serializes such classes inline, so there a shared
        // instance becomes two copies, and a null field of such a type comes back as a new default
        // instance, whereas here it stays null.
        if (t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t)
            && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal))
        {
            if (map.TryGetValue(v, out object done)) return done;
            object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            map[v] = copy;
            CopyFields(v, copy, map);
            return copy;
        }
        return v;
    }
}

public class ScriptableObject : Object
{
    /// <summary>
    /// Only the constructor runs here, whereas Unity's CreateInstance also calls Awake and OnEnable
    /// on the new ScriptableObject.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}

public class GameObject : Object
{
    /// Every GameObject not yet destroyed, in creation order.
    internal static readonly List<GameObject> Live = new();
    internal readonly List<Component> Components = new();
    internal bool _activeSelf = true;

    public int layer;
    public string tag = "Untagged";
    public Transform transform { get; }

    public GameObject() : this("GameObject") { }
    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = new Transform();
        AddRaw(transform);
        Live.Add(this);
        foreach (Type t in components) AddComponent(t);
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        // Plane and Quad get a unit BoxCollider here, whereas Unity gives them a MeshCollider.
        if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
        else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
        else go.AddComponent<BoxCollider>();
        return go;
    }

    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => _activeSelf && !_destroyed && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (_activeSelf == value || _destroyed) return;
        var before = ActiveStates();
        _activeSelf = value;
        ApplyActive(before);
    }

    // The active state of every object in this subtree, to compare after a change.
    internal List<(GameObject, bool)> ActiveStates()
    {
        var list = new List<(GameObject, bool)>();
        void Walk(GameObject g) { list.Add((g, g.activeInHierarchy)); foreach (Transform c in g.transform._children) Walk(c.gameObject); }
        Walk(this);
        return list;
    }

    internal static void ApplyActive(List<(GameObject, bool)> before)
    {
        foreach (var (go, was) in before)
        {
            if (go._destroyed) continue;
            bool now = go.activeInHierarchy;
            if (now && !was) go.Wake();
            else if (!now && was) go.Sleep();
        }
    }

    internal static void WakeTree(GameObject go)
    {
        if (!go.activeInHierarchy) return;
        go.Wake();
        foreach (Transform c in go.transform._children.ToArray()) WakeTree(c.gameObject);
    }

    // Became active in hierarchy: Awake (first time) then OnEnable for each behaviour.
    private void Wake()
    {
        foreach (Component c in Components.ToArray())
            if (c is MonoBehaviour mb && !mb._destroyed && activeInHierarchy) mb.Activate();
    }

    private void Sleep()
    {
        foreach (Component c in Components.ToArray())
            if (c is MonoBehaviour mb && !mb._destroyed) mb.Deactivate();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        AddRaw(c);
        if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
        return c;
    }

    internal void AddRaw(Component c)
    {
        c._gameObject = this;
        Components.Add(c);
        if (c is MonoBehaviour mb) MonoBehaviour.Live.Add(mb);
    }

    internal void RemoveComponent(Component c)
    {
        if (c is MonoBehaviour mb) mb.Kill(activeInHierarchy);
        Components.Remove(c);
        c._destroyed = true;
    }

    internal void DestroyTree()
    {
        bool active = activeInHierarchy;
        foreach (Transform child in transform._children.ToArray()) child.gameObject.DestroyTree();
        foreach (Component c in Components.ToArray())
        {
            if (c is MonoBehaviour mb) mb.Kill(active);
            c._destroyed = true;
        }
        transform._parent?._children.Remove(transform);
        transform._parent = null;
        Live.Remove(this);
        _destroyed = true;
    }

    public T GetComponent<T>() => (T)(object)Components.FirstOrDefault(c => c is T);
    public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        void Walk(GameObject g)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.Components.OfType<T>());
            foreach (Transform c in g.transform._children) Walk(c.gameObject);
        }
        Walk(this);
        return found.ToArray();
    }
    public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInParent<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        for (Transform t = transform; t != null; t = t._parent)
            if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.Components.OfType<T>());
        return found.ToArray();
    }
    public bool CompareTag(string t) => tag == t;
}

public class Component : Object
{
    [NonSerialized] internal GameObject _gameObject;
    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject.transform;
    internal override string GetName() => _gameObject?.name;
    internal override void SetName(string value) { if (_gameObject != null) _gameObject.name = value; }
    public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
    public bool CompareTag(string t) => _gameObject.CompareTag(t);

    public T GetComponent<T>() => _gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => _gameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    private bool _enabled = true;
    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (this is MonoBehaviour mb && !_destroyed && gameObject.activeInHierarchy && mb._awoken)
                mb.Call(value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => !_destroyed && _enabled && gameObject.activeInHierarchy
                                      && (this is not MonoBehaviour mb || mb._awoken);
}

public class Transform : Component, IEnumerable
{
    [NonSerialized] internal Transform _parent;
    [NonSerialized] internal readonly List<Transform> _children = new();
    [NonSerialized] internal Vector3 _localPosition;
    [NonSerialized] internal Quaternion _localRotation = Quaternion.identity;
    [NonSerialized] internal Vector3 _localScale = Vector3.one;

    public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
    public Vector3 localScale { get => _localScale; set => _localScale = value; }
    public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

    public Vector3 position
    {
        get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
        set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
        set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 local = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
        return _parent == null ? local : _parent.TransformPoint(local);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 local = _parent == null ? p : _parent.InverseTransformPoint(p);
        Vector3 v = Quaternion.Inverse(_localRotation) * (local - _localPosition);
        return new Vector3(v.x / _localScale.x, v.y / _localScale.y, v.z / _localScale.z);
    }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    public Transform parent { get => _parent; set => SetParent(value, true); }
    public Transform root => _parent == null ? this : _parent.root;
    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];
    public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }

    /// A path of child names separated by '/', each looked up among direct children.
    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
        {
            t = t._children.FirstOrDefault(c => c.name == part);
            if (t == null) return null;
        }
        return t;
    }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == _parent || (p != null && p.IsChildOf(this))) return;
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        var before = gameObject.ActiveStates();
        Attach(p);
        if (worldPositionStays)
        {
            position = pos; rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            _localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }
        GameObject.ApplyActive(before);
    }

    // Re-links without keeping world values or running callbacks.
    internal void Attach(Transform p)
    {
        _parent?._children.Remove(this);
        _parent = p;
        p?._children.Add(this);
    }
}
