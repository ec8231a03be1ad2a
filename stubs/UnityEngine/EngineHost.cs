// Stand-in engine loop of the Unity stand-in: object registry, frames, coroutines, destroy and instantiate (plain; not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static partial class EngineHost
{
    static readonly List<GameObject> s_live = new();
    static readonly List<(Object obj, float at)> s_destroyQueue = new();
    static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();
    internal static bool InFrame;

    public static IReadOnlyList<GameObject> LiveObjects => s_live;

    internal static void Register(GameObject go) => s_live.Add(go);

    public static GameObject MakePrefab(GameObject go)
    {
        bool wasActive = go.activeInHierarchy;
        go.m_prefab = true;
        if (wasActive) ActivationChanged(go, false);
        return go;
    }

    internal static IEnumerable<Object> AllObjects(Type type, bool includeInactive)
    {
        foreach (GameObject g in s_live.ToArray())
        {
            if (g.m_destroyed || (!includeInactive && !g.activeInHierarchy) || !g.scene.IsValid()) continue;
            if (type.IsInstanceOfType(g)) yield return g;
            foreach (Component c in g.m_components)
                if (type.IsInstanceOfType(c)) yield return c;
        }
    }

    static MethodInfo Find(Type t, string name, bool withArg)
    {
        if (s_methods.TryGetValue((t, name + withArg), out MethodInfo m)) return m;
        for (Type x = t; x != null && m == null; x = x.BaseType)
            m = x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(mi => mi.Name == name && !mi.IsGenericMethodDefinition && mi.GetParameters().Length <= (withArg ? 1 : 0))
                .OrderByDescending(mi => mi.GetParameters().Length).FirstOrDefault();
        return s_methods[(t, name + withArg)] = m;
    }

    public static object Call(object target, string name, object arg = null)
    {
        MethodInfo m = Find(target.GetType(), name, arg != null);
        if (m == null) return null;
        object[] args = m.GetParameters().Length == 0 ? null : new[] { arg };
        try { return m.Invoke(target, args); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    static object CallLogged(object target, string name)
    {
        try { return Call(target, name); }
        catch (Exception e) { Debug.LogException(e); return null; }
    }

    internal static void Wake(Behaviour b)
    {
        if (!b.m_awoken)
        {
            b.m_awoken = true;
            CallLogged(b, "Awake");
        }
        if (b.m_behaviourEnabled && !b.m_destroyed && b.gameObject.activeInHierarchy) CallLogged(b, "OnEnable");
    }

    internal static void ActivationChanged(GameObject root, bool nowActive)
    {
        foreach (GameObject g in root.Tree(true).Where(g => g.activeInHierarchy == nowActive).ToArray())
            foreach (Behaviour b in g.m_components.OfType<Behaviour>().ToArray())
            {
                if (nowActive) Wake(b);
                else if (b.m_awoken && b.m_behaviourEnabled)
                {
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                    CallLogged(b, "OnDisable");
                }
            }
    }

    internal static void QueueDestroy(Object obj, float at) => s_destroyQueue.Add((obj, at));

    internal static void DestroyNow(Object obj)
    {
        if (obj.m_destroyed) return;
        if (obj is GameObject go)
        {
            foreach (Transform c in go.transform.m_children.ToArray()) DestroyNow(c.gameObject);
            bool active = go.activeInHierarchy;
            foreach (Component c in go.m_components.ToArray()) DestroyComponent(c, active);
            go.transform.SetParent(null, false);
            go.m_destroyed = true;
            s_live.Remove(go);
        }
        else if (obj is Component c)
        {
            if (c is Transform) { DestroyNow(c.gameObject); return; }
            DestroyComponent(c, c.gameObject.activeInHierarchy);
        }
        else obj.m_destroyed = true;
    }

    static void DestroyComponent(Component c, bool active)
    {
        if (c is Behaviour b)
        {
            if (b is MonoBehaviour mb) mb.StopAllCoroutines();
            if (active && b.m_awoken && b.m_behaviourEnabled) CallLogged(b, "OnDisable");
            if (b.m_awoken) CallLogged(b, "OnDestroy");
        }
        c.m_destroyed = true;
        c.gameObject.m_components.Remove(c);
    }

    public static void Frame(float dt = 0.02f)
    {
        Time.Advance(dt);
        InFrame = true;
        try
        {
            MonoBehaviour[] all = Behaviours();
            foreach (MonoBehaviour b in all)
                if (!b.m_started && Runs(b))
                {
                    b.m_started = true;
                    if (CallLogged(b, "Start") is IEnumerator e) b.StartCoroutine(e);
                }
            foreach (MonoBehaviour b in all) if (Runs(b)) CallLogged(b, "Update");
            foreach (MonoBehaviour b in all)
                if (Runs(b))
                    foreach (Coroutine c in b.m_coroutines.ToArray()) Step(c);
            foreach (MonoBehaviour b in all) if (Runs(b)) CallLogged(b, "LateUpdate");
        }
        finally { InFrame = false; }
        foreach (var d in s_destroyQueue.ToArray())
            if (d.at <= Time.time) { s_destroyQueue.Remove(d); if (d.obj) DestroyNow(d.obj); }
        Input.EndFrame();
    }

    public static void Frames(int n, float dt = 0.02f) { for (int i = 0; i < n; i++) Frame(dt); }

    static MonoBehaviour[] Behaviours() => s_live.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToArray();
    static bool Runs(MonoBehaviour b) => !b.m_destroyed && b.m_behaviourEnabled && b.gameObject.activeInHierarchy;

    internal static void Step(Coroutine c)
    {
        if (c.m_done) return;
        while (c.m_stack.Count > 0)
        {
            IEnumerator e = c.m_stack.Peek();
            bool more;
            try { more = e.MoveNext(); }
            catch (Exception ex) { Debug.LogException(ex); more = false; c.m_stack.Clear(); }
            if (!more) { if (c.m_stack.Count > 0) c.m_stack.Pop(); continue; }
            // A yielded value that is not an IEnumerator only pauses until the next frame. Unity
            // waits on its yield instructions, such as WaitForSeconds, for their own time or
            // condition.
            if (e.Current is IEnumerator nested) { c.m_stack.Push(nested); continue; }
            return;
        }
        c.m_done = true;
        c.m_owner.m_coroutines.Remove(c);
    }

    public static void Reset()
    {
        foreach (GameObject g in s_live.ToArray()) if (g) DestroyNow(g);
        s_live.Clear();
        s_destroyQueue.Clear();
        Input.Clear();
    }

    internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
    {
        if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject src = original is Component oc ? oc.gameObject : original as GameObject;
        if (src is null) return (Object)MemberwiseCopy(original);
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        GameObject copy = CopyTree(src, map);
        copy.name = src.name + "(Clone)";
        copy.m_activeSelf = false;
        var pending = new List<Component>();
        foreach (var kv in map)
            if (kv.Key is Component c && c is not Transform) pending.Add((Component)kv.Value);
        foreach (Component c in pending) CopyFields(c, map);
        Transform t = copy.transform;
        if (position.HasValue)
        {
            t.SetParent(parent, false);
            t.position = position.Value;
            t.rotation = rotation.Value;
        }
        else
        {
            if (worldPositionStays) { t.localPosition = src.transform.position; t.localRotation = src.transform.rotation; }
            t.SetParent(parent, worldPositionStays);
        }
        copy.SetActive(src.m_activeSelf);
        return (Object)map[original];
    }

    static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
    {
        var go = new GameObject(src.name, src.transform.GetType()) { layer = src.layer, tag = src.tag };
        go.m_activeSelf = src.m_activeSelf;
        map[src] = go;
        Transform st = src.transform, t = go.transform;
        map[st] = t;
        t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
        if (st is RectTransform sr && t is RectTransform r)
        {
            r.anchorMin = sr.anchorMin; r.anchorMax = sr.anchorMax; r.pivot = sr.pivot; r.sizeDelta = sr.sizeDelta;
        }
        foreach (Component c in src.m_components)
        {
            if (c is Transform) continue;
            // MemberwiseCopy copies every field, including private ones that are not serialized,
            // while Unity's Instantiate copies only serialized fields. In both, references inside
            // the copied hierarchy are re-pointed to the clones.
            var n = (Component)MemberwiseCopy(c);
            n.m_gameObject = go;
            n.m_destroyed = false;
            n.m_pendingDestroy = false;
            if (n is Behaviour b) { b.m_awoken = false; b.m_started = false; }
            if (n is MonoBehaviour mb) mb.m_coroutines = new();
            map[c] = n;
            go.m_components.Add(n);
        }
        foreach (Transform ch in st.m_children)
        {
            GameObject cg = CopyTree(ch.gameObject, map);
            cg.transform.SetParent(t, false);
        }
        return go;
    }

    static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    static object MemberwiseCopy(object o) => s_memberwise.Invoke(o, null);

    static void CopyFields(object o, Dictionary<object, object> map, int depth = 0)
    {
        for (Type t = o.GetType(); t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (t == typeof(Behaviour) || t == typeof(MonoBehaviour)) continue;
                object v = f.GetValue(o);
                if (v == null || f.FieldType.IsPrimitive || v is string) continue;
                object n = CopyValue(v, map, depth);
                if (!ReferenceEquals(n, v)) f.SetValue(o, n);
            }
    }

    static object CopyValue(object v, Dictionary<object, object> map, int depth)
    {
        if (v == null || v is string || v.GetType().IsValueType) return v;
        if (map.TryGetValue(v, out object m)) return m;
        if (v is Object || depth > 8) return v;
        if (v is Delegate) return null;
        Type t = v.GetType();
        if (v is UnityEngine.Events.UnityEventBase) return Activator.CreateInstance(t);
        if (v is Array a)
        {
            var na = (Array)a.Clone();
            for (int i = 0; i < na.Length; i++) na.SetValue(CopyValue(na.GetValue(i), map, depth + 1), i);
            return map[v] = na;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var src = (IList)v;
            var nl = (IList)Activator.CreateInstance(t);
            map[v] = nl;
            foreach (object e in src) nl.Add(CopyValue(e, map, depth + 1));
            return nl;
        }
        if (v is ICollection || v is IEnumerable && t.Namespace?.StartsWith("System") == true)
            return t.GetConstructor(Type.EmptyTypes) != null ? map[v] = Activator.CreateInstance(t) : v;
        if (t.IsDefined(typeof(SerializableAttribute), false) && t.Namespace?.StartsWith("System") != true)
        {
            object n = map[v] = MemberwiseCopy(v);
            CopyFields(n, map, depth + 1);
            return n;
        }
        return v;
    }
}
