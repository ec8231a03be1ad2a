// Stand-in of Unity's Transform and RectTransform (plain transform tree; not Unity's code).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public partial class Transform : Component, IEnumerable
{
    internal readonly List<Transform> m_children = new();
    Transform m_parent;
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent { get => m_parent; set => SetParent(value, true); }
    public Transform root => m_parent is null ? this : m_parent.root;
    public int childCount => m_children.Count;
    public Transform GetChild(int index) => m_children[index];
    public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, m_parent)) return;
        Vector3 pos = position; Quaternion rot = rotation;
        bool before = gameObject.activeInHierarchy;
        m_parent?.m_children.Remove(this);
        m_parent = p;
        p?.m_children.Add(this);
        // Only position and rotation are kept in this stub. Unity also adjusts localScale so the
        // world scale stays the same.
        if (worldPositionStays) { position = pos; rotation = rot; }
        if (before != gameObject.activeInHierarchy) EngineHost.ActivationChanged(gameObject, !before);
    }

    public Vector3 position
    {
        get => m_parent is null ? localPosition : m_parent.TransformPoint(localPosition);
        set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => m_parent is null ? localRotation : m_parent.rotation * localRotation;
        set => localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => m_parent is null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 v = localPosition + localRotation * Vector3.Scale(localScale, p);
        return m_parent is null ? v : m_parent.TransformPoint(v);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (m_parent is not null) p = m_parent.InverseTransformPoint(p);
        Vector3 v = Quaternion.Inverse(localRotation) * (p - localPosition);
        return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
    }
    static float Div(float a, float b) => b == 0f ? 0f : a / b;
    public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
    public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
    public void LookAt(Transform target) => LookAt(target.position);

    public Transform Find(string n)
    {
        Transform t = this;
        foreach (string part in n.Split('/'))
        {
            Transform next = null;
            foreach (Transform c in t.m_children) if (c.name == part) { next = c; break; }
            if (next is null) return null;
            t = next;
        }
        return t;
    }
    public bool IsChildOf(Transform p)
    {
        for (Transform t = this; t is not null; t = t.m_parent) if (ReferenceEquals(t, p)) return true;
        return false;
    }
    /// <summary>
    /// In this stub, root objects get index 0 and SetSiblingIndex leaves them in place. Unity
    /// orders root objects within their scene.
    /// </summary>
    public int GetSiblingIndex() => m_parent is null ? 0 : m_parent.m_children.IndexOf(this);
    public void SetSiblingIndex(int index)
    {
        if (m_parent is null) return;
        m_parent.m_children.Remove(this);
        m_parent.m_children.Insert(System.Math.Clamp(index, 0, m_parent.m_children.Count), this);
    }
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
}

public partial class RectTransform : Transform
{
    public enum Axis { Horizontal, Vertical }
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    public Vector2 anchoredPosition
    {
        // In this stub this is simply localPosition's x and y. Unity measures it from the anchor
        // reference point, so the two values differ unless the anchors meet at the parent's pivot.
        get => new Vector2(localPosition.x, localPosition.y);
        set => localPosition = new Vector3(value.x, value.y, localPosition.z);
    }
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
    }
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
    }
    Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;
    public Rect rect
    {
        get
        {
            Vector2 size = Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }
    public void SetSizeWithCurrentAnchors(Axis axis, float size)
    {
        Vector2 p = Vector2.Scale(ParentSize, anchorMax - anchorMin);
        Vector2 s = sizeDelta;
        if (axis == Axis.Horizontal) s.x = size - p.x; else s.y = size - p.y;
        sizeDelta = s;
    }
    public void GetWorldCorners(Vector3[] corners)
    {
        Rect r = rect;
        corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
        corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
        corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
        corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
    }
}
