// Stand-in of Unity's assets, colliders, physics queries, canvas, audio and particles (plain, no rendering; not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public partial class ScriptableObject : Object { }
public partial class Sprite : Object { }
public enum CursorLockMode { None, Locked }
public partial class Material : Object
{
    public Color color { get; set; } = Color.white;
}

public partial class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Vector3 center { get; set; }
    internal virtual Vector3 Extent => Vector3.zero;
    internal Vector3 Center => transform.TransformPoint(center);
    internal Vector3 Closest(Vector3 p)
    {
        Vector3 c = Center, e = Vector3.Scale(Extent, Abs(transform.lossyScale));
        // Capsules are treated as spheres of their radius, so height is ignored, and box extents
        // stay on world axes, so rotation is ignored. Unity tests the full capsule and the rotated
        // box.
        if (this is SphereCollider || this is CapsuleCollider)
        {
            Vector3 d = p - c;
            return d.magnitude <= e.x ? p : c + d.normalized * e.x;
        }
        return new Vector3(Mathf.Clamp(p.x, c.x - e.x, c.x + e.x), Mathf.Clamp(p.y, c.y - e.y, c.y + e.y), Mathf.Clamp(p.z, c.z - e.z, c.z + e.z));
    }
    static Vector3 Abs(Vector3 v) => new(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

    /// <summary>
    /// A ray that starts inside a collider gets a hit at distance 0 here: the sphere branch returns
    /// 0 when q &lt;= 0, and the box branch starts tmin at 0. Unity's raycasts do not report
    /// colliders that contain the ray origin.
    /// </summary>
    internal float? Hit(Vector3 o, Vector3 d)
    {
        Vector3 c = Center, e = Vector3.Scale(Extent, Abs(transform.lossyScale));
        if (this is SphereCollider || this is CapsuleCollider)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), q = oc.sqrMagnitude - e.x * e.x, disc = b * b - q;
            if (disc < 0f) return null;
            float t = -b - MathF.Sqrt(disc);
            return t >= 0f ? t : q <= 0f ? 0f : null;
        }
        float tmin = 0f, tmax = float.MaxValue;
        for (int i = 0; i < 3; i++)
        {
            float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
            float lo = (i == 0 ? c.x - e.x : i == 1 ? c.y - e.y : c.z - e.z), hi = (i == 0 ? c.x + e.x : i == 1 ? c.y + e.y : c.z + e.z);
            if (Math.Abs(di) < 1e-8f) { if (oi < lo || oi > hi) return null; continue; }
            float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
            if (t1 > t2) (t1, t2) = (t2, t1);
            tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
            if (tmin > tmax) return null;
        }
        return tmin;
    }
}
public partial class SphereCollider : Collider
{
    public float radius { get; set; } = 0.5f;
    internal override Vector3 Extent => new(radius, radius, radius);
}
public partial class CapsuleCollider : Collider
{
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    internal override Vector3 Extent => new(radius, radius, radius);
}
public partial class BoxCollider : Collider
{
    public Vector3 size { get; set; } = Vector3.one;
    internal override Vector3 Extent => size * 0.5f;
}


public partial struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Transform transform => collider?.transform;
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public partial struct LayerMask
{
    static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "character", "piece", "terrain", "item", "static_solid", "piece_nonsolid", "Default_small", "vehicle" };
    public int value;
    public static implicit operator int(LayerMask m) => m.value;
    public static implicit operator LayerMask(int v) => new() { value = v };
    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_layers, layerName);
    public static int GetMask(params string[] layerNames)
    {
        int m = 0;
        foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
        return m;
    }
}

public static partial class Physics
{
    public const int DefaultRaycastLayers = ~4;
    public const int AllLayers = -1;

    static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q) =>
        Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Live(layerMask, queryTriggerInteraction).Where(c => Vector3.Distance(c.Closest(position), position) <= radius).ToArray();

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Collider[] all = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
        int n = Math.Min(all.Length, results.Length);
        Array.Copy(all, results, n);
        return n;
    }

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Vector3 d = direction.normalized;
        var hits = new List<RaycastHit>();
        foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            if (c.Hit(origin, d) is float t && t <= maxDistance)
            {
                // The normal points from the collider's centre to the hit point. For a box this is
                // not the face normal that Unity reports.
                Vector3 p = origin + d * t, n = (p - c.Center).normalized;
                hits.Add(new RaycastHit { point = p, normal = n == Vector3.zero ? -d : n, distance = t, collider = c });
            }
        // Hits are sorted nearest first here, while Unity's RaycastAll gives no guaranteed order.
        return hits.OrderBy(h => h.distance).ToArray();
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = hits.FirstOrDefault();
        return hits.Length > 0;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
        Raycast(origin, direction, out _, maxDistance, layerMask);
}


public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
public partial class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public bool overrideSorting { get; set; }
    public int sortingOrder { get; set; }
}
public partial class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
    public bool blocksRaycasts { get; set; } = true;
    public bool interactable { get; set; } = true;
}

public partial class AudioSource : Behaviour { }

public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public partial class ParticleSystem : Component
{
    /// <summary>
    /// The count is settable and starts at 10 here, while Unity's particleCount is read-only and
    /// counts live particles. Stop with StopEmitting also leaves it unchanged, where Unity's
    /// particles die out over time.
    /// </summary>
    public int particleCount { get; set; } = 10;
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear(withChildren);
    }
    public void Clear(bool withChildren = true) { foreach (ParticleSystem p in Systems(withChildren)) p.particleCount = 0; }
    ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
}
public partial class ParticleSystemForceField : Behaviour
{
    public float endRange { get; set; } = 5f;
}
