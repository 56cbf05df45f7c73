// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject (only what the plugin and game stand-in use).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

public class Object
{
    static int nextId;
    // Assets (non-scene objects) are held weakly so that they can be collected like unloaded assets.
    static readonly List<WeakReference<Object>> assets = new();
    static int assetPrune = 64;
    internal int id = ++nextId;
    internal bool destroyed;
    string objName = "";
    public HideFlags hideFlags;

    public Object()
    {
        if (this is GameObject || this is Component) return;
        assets.Add(new WeakReference<Object>(this));
        if (assets.Count > assetPrune) { assets.RemoveAll(w => !w.TryGetTarget(out var o) || o.destroyed); assetPrune = Math.Max(64, assets.Count * 2); }
    }

    public virtual string name { get => objName; set => objName = value; }
    public int GetInstanceID() => id;
    public override string ToString() => $"{name} ({GetType().Name})";
    public override int GetHashCode() => id;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

    static bool Dead(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Dead(o);

    internal static IEnumerable<Object> AllAssets()
    {
        foreach (var w in assets.ToArray())
            if (w.TryGetTarget(out var o) && !o.destroyed) yield return o;
    }

    // ---- destruction ----
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (Dead(obj)) return;
        Engine.pendingDestroys.Add((obj, Time.time + t));
    }
    public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
    /// <summary>
    /// allowDestroyingAssets is ignored in this stub, so a non-scene object is always marked
    /// destroyed, unlike Unity, which refuses to destroy an asset unless that flag is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
    {
        if (Dead(obj)) return;
        if (obj is GameObject go) go.DestroyNow();
        else if (obj is Component c) c.DestroyNow();
        else obj.destroyed = true;
    }
    /// <summary>
    /// This stub marks the root of the target's hierarchy, so a child object also makes its whole
    /// tree survive loads, unlike Unity, which applies DontDestroyOnLoad only to root objects and
    /// warns for others.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target is Component c ? c.gameObject : target as GameObject;
        if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
    }

    // ---- finding ----
    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object => Find(typeof(T), false).Cast<T>().ToArray();
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find(typeof(T), includeInactive).Cast<T>().Distinct().ToArray();
    public static Object FindObjectOfType(Type type) => Find(type, false).FirstOrDefault();
    public static Object[] FindObjectsOfType(Type type) => Find(type, false).ToArray();

    internal static IEnumerable<Object> Find(Type type, bool includeInactive)
    {
        bool sceneType = typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject) || type.IsInterface || type == typeof(Object);
        if (sceneType)
            foreach (var go in GameObject.all.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.components.ToArray())
                    if (type.IsInstanceOfType(c) && !c.destroyed) yield return c;
            }
        if (includeInactive || !sceneType)
            foreach (var o in AllAssets())
                if (type.IsInstanceOfType(o)) yield return o;
    }

    // ---- instantiation ----
    protected virtual Object CloneAsset() => (Object)MemberwiseClone();
    internal void ResetIdentity() { id = ++nextId; destroyed = false; if (!(this is GameObject || this is Component)) assets.Add(new WeakReference<Object>(this)); }

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, (position, rotation));
    public static Object Instantiate(Object original) => Clone(original, null, false, null);

    static Object Clone(Object original, Transform parent, bool stays, (Vector3 pos, Quaternion rot)? place)
    {
        if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is not GameObject && original is not Component)
        {
            var copy = original.CloneAsset();
            copy.ResetIdentity();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        GameObject src = original as GameObject ?? ((Component)original).gameObject;
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        GameObject root = GameObject.CopyTree(src, map);
        root.name = src.name + "(Clone)";
        GameObject.CopyFields(map);
        root.transform.localPosition = place?.pos ?? src.transform.position;
        root.transform.localRotation = place?.rot ?? src.transform.rotation;
        if (parent != null) root.transform.SetParent(parent, stays || place != null);
        GameObject.RefreshTree(root);
        return map[original];
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject
    {
        var so = (T)Activator.CreateInstance(typeof(T), true);
        Engine.Call(so, "Awake"); Engine.Call(so, "OnEnable");
        return so;
    }
    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        Engine.Call(so, "Awake"); Engine.Call(so, "OnEnable");
        return so;
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    internal bool dontDestroyOnLoad;
    bool active = true;
    public int layer;
    public string tag = "Untagged";
    public Transform transform { get; internal set; }

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] components)
    {
        base.name = name;
        all.Add(this);
        transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        transform.gameObject = this;
        this.components.Add(transform);
        foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }

    public GameObject gameObject => this;
    public bool activeSelf => active;
    public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public bool CompareTag(string t) => tag == t;

    public void SetActive(bool value)
    {
        if (active == value || destroyed) return;
        active = value;
        RefreshTree(this);
    }

    // ---- components ----
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (type == typeof(RectTransform))
        {
            if (transform is RectTransform) return transform;
            var rt = new RectTransform { gameObject = this };
            rt.TakeOver(transform);
            components[0] = rt; transform = rt;
            return rt;
        }
        foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
            if (GetComponent(req.type) == null) AddComponent(req.type);
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        components.Add(c);
        if (c is MonoBehaviour mb) Engine.behaviours.Add(mb);
        if (activeInHierarchy) Refresh(c);
        return c;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
    public Component GetComponent(string type) => components.FirstOrDefault(c => !c.destroyed && (c.GetType().Name == type || c.GetType().FullName == type));
    public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => InChildren(type, includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => InChildren(type, includeInactive).ToArray();
    public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
    public T[] GetComponentsInParent<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        for (Transform t = transform; t != null; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
        return list.ToArray();
    }

    IEnumerable<Component> InChildren(Type type, bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        foreach (var c in components.ToArray()) if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
        foreach (var ch in transform.children.ToArray())
            foreach (var c in ch.gameObject.InChildren(type, includeInactive)) yield return c;
    }

    // ---- lifecycle ----
    internal static void RefreshTree(GameObject go)
    {
        foreach (var c in go.components.ToArray()) Refresh(c);
        foreach (var ch in go.transform.children.ToArray()) RefreshTree(ch.gameObject);
    }

    // Brings a component's Awake/OnEnable/OnDisable in line with its object's activity.
    internal static void Refresh(Component c)
    {
        if (c.destroyed || c is not MonoBehaviour mb) return;
        bool on = c.gameObject.activeInHierarchy;
        if (!on) mb.StopAllCoroutines(); // deactivating the object ends its coroutines
        if (on && !mb.awoken)
        {
            mb.awoken = true;
            Engine.Call(mb, "Awake");
            if (mb.destroyed) return;
            on = c.gameObject.activeInHierarchy;
        }
        bool want = on && mb.enabled;
        if (want != mb.enabledState)
        {
            mb.enabledState = want;
            Engine.Call(mb, want ? "OnEnable" : "OnDisable");
        }
    }

    internal void DestroyNow()
    {
        if (destroyed) return;
        foreach (var ch in transform.children.ToArray()) ch.gameObject.DestroyNow();
        for (int i = components.Count - 1; i >= 0; i--) components[i].Teardown();
        destroyed = true;
        transform.destroyed = true;
        transform.parent?.children.Remove(transform);
        all.Remove(this);
    }

    // ---- Instantiate support ----
    internal static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
        copy.active = src.active; copy.layer = src.layer; copy.tag = src.tag; copy.hideFlags = src.hideFlags;
        map[src] = copy; map[src.transform] = copy.transform;
        copy.transform.CopyLocal(src.transform);
        foreach (var c in src.components)
        {
            if (c is Transform || c.destroyed) continue;
            var nc = (Component)Activator.CreateInstance(c.GetType(), true);
            nc.gameObject = copy;
            copy.components.Add(nc);
            if (nc is MonoBehaviour mb) Engine.behaviours.Add(mb);
            map[c] = nc;
        }
        foreach (var ch in src.transform.children)
        {
            if (ch.destroyed) continue;
            var cc = CopyTree(ch.gameObject, map);
            cc.transform.parentRef = copy.transform;
            copy.transform.children.Add(cc.transform);
        }
        return copy;
    }

    static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
    static FieldInfo[] CopyableFields(Type t)
    {
        if (fieldCache.TryGetValue(t, out var f)) return f;
        var list = new List<FieldInfo>();
        for (Type x = t; x != null && x != typeof(MonoBehaviour) && x != typeof(Behaviour) && x != typeof(Component); x = x.BaseType)
            list.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
        return fieldCache[t] = list.ToArray();
    }

    internal static void CopyFields(Dictionary<Object, Object> map)
    {
        foreach (var pair in map.ToArray())
        {
            if (pair.Key is not Component c || c is Transform) continue;
            var nc = (Component)pair.Value;
            if (c is Behaviour b) ((Behaviour)nc).enabledFlag = b.enabledFlag;
            // This stub copies every instance field, private and non-serialized ones included, and
            // shares any reference that is not a Unity object, array or List with the original,
            // unlike Unity, which copies only serialized fields and gives the rest their defaults.
            foreach (var f in CopyableFields(c.GetType())) f.SetValue(nc, Remap(f.GetValue(c), map));
        }
    }

    static object Remap(object v, Dictionary<Object, Object> map)
    {
        switch (v)
        {
            case Object o: return map.TryGetValue(o, out var m) ? m : o;
            case Array a when a.GetType().GetElementType() is Type et && !et.IsPrimitive:
                var na = (Array)a.Clone();
                for (int i = 0; i < na.Length; i++) na.SetValue(Remap(na.GetValue(i), map), i);
                return na;
            case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) nl.Add(Remap(e, map));
                return nl;
            default: return v;
        }
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject?.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public string tag { get => gameObject.tag; set => gameObject.tag = value; }
    public bool CompareTag(string t) => gameObject.tag == t;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public Component GetComponent(string type) => gameObject.GetComponent(type);
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);

    // OnDisable/OnDestroy, then the component is gone.
    internal void Teardown()
    {
        if (destroyed) return;
        if (this is MonoBehaviour mb)
        {
            if (mb.enabledState) { mb.enabledState = false; Engine.Call(mb, "OnDisable"); }
            mb.StopAllCoroutines();
            if (mb.awoken) Engine.Call(mb, "OnDestroy");
            Engine.behaviours.Remove(mb);
        }
        destroyed = true;
    }

    internal void DestroyNow()
    {
        if (destroyed) return;
        if (this is Transform) { gameObject.DestroyNow(); return; }
        Teardown();
        gameObject.components.Remove(this);
    }
}

public class Behaviour : Component
{
    internal bool enabledFlag = true;
    public bool enabled
    {
        get => enabledFlag;
        set { if (enabledFlag == value) return; enabledFlag = value; if (gameObject != null) GameObject.Refresh(this); }
    }
    public bool isActiveAndEnabled => enabledFlag && gameObject != null && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started, enabledState;
    internal readonly List<Coroutine> coroutines = new();

    /// <summary>
    /// The coroutine is started even when the object is inactive or the behaviour is disabled,
    /// unlike Unity, which refuses to start a coroutine on an inactive object.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var co = new Coroutine(this, routine);
        coroutines.Add(co);
        Engine.coroutines.Add(co);
        co.Step();
        return co;
    }
    public void StopAllCoroutines() { foreach (var c in coroutines.ToArray()) c.Stop(); }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute
{
    public int order;
    public DefaultExecutionOrder(int order) { this.order = order; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public readonly Type type;
    public RequireComponent(Type type) { this.type = type; }
}
