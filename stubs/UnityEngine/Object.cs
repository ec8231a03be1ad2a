// Stand-in of Unity's Object, GameObject and Component (plain, no rendering; not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public partial class Object
{
    internal bool m_destroyed;
    internal bool m_pendingDestroy;
    string m_name = "";

    public virtual string name { get => m_name; set => m_name = value ?? ""; }

    /// <summary>
    /// Instance IDs come from object hash codes in this stub, so two live objects can share one.
    /// Unity gives each loaded object a distinct ID.
    /// </summary>
    public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

    public override string ToString() => name + " (" + GetType().Name + ")";
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => GetInstanceID();

    static bool Alive(Object o) => (object)o != null && !o.m_destroyed;
    public static bool operator ==(Object a, Object b)
    {
        bool la = Alive(a), lb = Alive(b);
        if (!la || !lb) return la == lb;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => Alive(o);

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (!Alive(obj) || obj.m_pendingDestroy) return;
        // Outside a host frame, a Destroy with no delay takes effect at once in this stub. Unity
        // always defers it to the end of the current frame.
        if (EngineHost.InFrame || t > 0f)
        {
            obj.m_pendingDestroy = t <= 0f;
            EngineHost.QueueDestroy(obj, Time.time + t);
        }
        else EngineHost.DestroyNow(obj);
    }
    public static void DestroyImmediate(Object obj) { if (Alive(obj)) EngineHost.DestroyNow(obj); }
    /// <summary>
    /// This stub ignores allowDestroyingAssets. Unity refuses to destroy an asset unless the flag
    /// is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);

    public static T Instantiate<T>(T original) where T : Object => (T)EngineHost.Clone(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineHost.Clone(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)EngineHost.Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)EngineHost.Clone(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)EngineHost.Clone(original, parent, true, position, rotation);
    public static Object Instantiate(Object original) => EngineHost.Clone(original, null, false, null, null);
    public static Object Instantiate(Object original, Transform parent) => EngineHost.Clone(original, parent, false, null, null);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => EngineHost.Clone(original, null, true, position, rotation);

    public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
    public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
    public static Object FindObjectOfType(Type type, bool includeInactive = false) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
    public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
    public static Object[] FindObjectsOfType(Type type, bool includeInactive) => EngineHost.AllObjects(type, includeInactive).ToArray();
}

public partial class GameObject : Object
{
    internal readonly List<Component> m_components = new();
    internal bool m_activeSelf = true, m_prefab;
    Transform m_transform;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, typeof(Transform)) { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Type tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
        m_transform = (Transform)Activator.CreateInstance(tt, true);
        m_transform.m_gameObject = this;
        m_components.Add(m_transform);
        EngineHost.Register(this);
        foreach (Type t in components)
            if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }

    public Transform transform => m_transform;
    public GameObject gameObject => this;
    /// <summary>
    /// This stub keeps any int as the layer. Unity only accepts layers 0 to 31.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// This stub accepts any string as a tag. Unity throws when an undefined tag is set.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    /// <summary>
    /// Every non-prefab object reports the active scene in this stub, not the scene it belongs to.
    /// </summary>
    public Scene scene => m_transform.root.gameObject.m_prefab ? default : SceneManager.GetActiveScene();
    public bool activeSelf => m_activeSelf;
    public bool activeInHierarchy => ActiveChain && !m_transform.root.gameObject.m_prefab;
    internal bool ActiveChain => m_activeSelf && !m_destroyed && (m_transform.parent is null || m_transform.parent.gameObject.ActiveChain);
    public bool CompareTag(string t) => tag == t;

    public void SetActive(bool value)
    {
        if (m_activeSelf == value) return;
        bool before = activeInHierarchy;
        m_activeSelf = value;
        if (before != activeInHierarchy) EngineHost.ActivationChanged(this, !before);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.m_gameObject = this;
        m_components.Add(c);
        if (c is Behaviour b && activeInHierarchy) EngineHost.Wake(b);
        return c;
    }

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
    public Component GetComponent(string type) => m_components.FirstOrDefault(c => c.GetType().Name == type);
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component is not null; }
    public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
    public Component[] GetComponents(Type type) => m_components.Where(type.IsInstanceOfType).ToArray();
    public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(m_components.OfType<T>()); }

    internal IEnumerable<GameObject> Tree(bool includeInactive)
    {
        if (!includeInactive && !ActiveChain) yield break;
        yield return this;
        foreach (Transform c in m_transform.m_children.ToArray())
            foreach (GameObject g in c.gameObject.Tree(includeInactive)) yield return g;
    }
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.m_components.OfType<T>()).FirstOrDefault();
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.m_components).FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.m_components.OfType<T>()).ToArray();
    public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(false)); }
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
    /// <summary>
    /// The parameterless form includes inactive parents in this stub. Unity's form searches active
    /// objects only by default.
    /// </summary>
    public T GetComponentInParent<T>() => GetComponentInParent<T>(true);
    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (Transform t = m_transform; t is not null; t = t.parent)
            if (includeInactive || t.gameObject.ActiveChain)
                foreach (T c in t.gameObject.m_components.OfType<T>()) return c;
        return default;
    }
    public T[] GetComponentsInParent<T>(bool includeInactive = false)
    {
        var r = new List<T>();
        for (Transform t = m_transform; t is not null; t = t.parent)
            if (includeInactive || t.gameObject.ActiveChain) r.AddRange(t.gameObject.m_components.OfType<T>());
        return r.ToArray();
    }

    public void SendMessage(string methodName, object value = null)
    {
        foreach (Component c in m_components.ToArray()) EngineHost.Call(c, methodName, value);
    }

    /// <summary>
    /// Only exact, whole names match in this stub. Unity also accepts a path separated by '/'.
    /// </summary>
    public static GameObject Find(string name) => EngineHost.LiveObjects.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
}

public partial class Component : Object
{
    internal GameObject m_gameObject;
    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.transform;
    public override string name { get => m_gameObject?.name ?? base.name; set { if (m_gameObject is not null) m_gameObject.name = value; else base.name = value; } }
    public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
    public bool CompareTag(string t) => m_gameObject.tag == t;

    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
    public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
    public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(true);
    public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
    public void SendMessage(string methodName, object value = null) => m_gameObject.SendMessage(methodName, value);
}

public partial class Behaviour : Component
{
    internal bool m_behaviourEnabled = true, m_awoken, m_started;
    public bool enabled
    {
        get => m_behaviourEnabled;
        set
        {
            if (m_behaviourEnabled == value) return;
            m_behaviourEnabled = value;
            if (m_awoken && gameObject != null && gameObject.activeInHierarchy)
            {
                if (value) EngineHost.Call(this, "OnEnable");
                else EngineHost.Call(this, "OnDisable");
            }
        }
    }
    public bool isActiveAndEnabled => m_behaviourEnabled && gameObject != null && gameObject.activeInHierarchy;
}

public partial class Coroutine
{
    internal readonly Stack<IEnumerator> m_stack = new();
    internal MonoBehaviour m_owner;
    internal bool m_done;
}


public partial class MonoBehaviour : Behaviour
{
    internal List<Coroutine> m_coroutines = new();

    /// <summary>
    /// This stub does not check whether the object is inactive. Unity refuses to start a coroutine
    /// on an inactive object.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var c = new Coroutine { m_owner = this };
        c.m_stack.Push(routine);
        m_coroutines.Add(c);
        EngineHost.Step(c);
        return c;
    }
    public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.m_done = true; m_coroutines.Remove(routine); } }
    public void StopAllCoroutines() { foreach (Coroutine c in m_coroutines.ToArray()) StopCoroutine(c); }
}
