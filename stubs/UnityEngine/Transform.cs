// Stand-in for the Unity engine: Transform and RectTransform hierarchy (only what the plugin and game stand-in use).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Keeps a tree of transforms with local position, rotation and scale, and gets world values by
/// walking up through the parents. RectTransform places itself inside its parent's rect using
/// anchors, pivot and size.
/// </summary>
public class Transform : Component
{
    internal Transform parentRef;
    internal readonly List<Transform> children = new();
    internal Vector3 localPos;
    Quaternion localRot = Quaternion.identity;
    Vector3 localScl = Vector3.one;

    internal Transform() { }

    public Transform parent { get => parentRef; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.parentRef != null) t = t.parentRef; return t; } }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public int GetSiblingIndex() => parentRef == null ? 0 : parentRef.children.IndexOf(this);
    public void SetSiblingIndex(int index)
    {
        // A transform without a parent ignores the index in this stub. Unity reorders root objects
        // within their scene.
        if (parentRef == null) return;
        var l = parentRef.children; l.Remove(this);
        l.Insert(Mathf.Clamp(index, 0, l.Count), this);
    }
    public Transform Find(string n)
    {
        // A path "a/b" walks down the children.
        Transform t = this;
        foreach (var part in n.Split('/'))
        {
            Transform next = null;
            foreach (var c in t.children) if (c.gameObject.name == part) { next = c; break; }
            if (next == null) return null;
            t = next;
        }
        return t;
    }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == parentRef) return;
        Vector3 pos = position, scl = lossyScale; Quaternion rot = rotation;
        parentRef?.children.Remove(this);
        parentRef = p;
        p?.children.Add(this);
        if (worldPositionStays)
        {
            position = pos; rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new(Div(scl.x, ps.x), Div(scl.y, ps.y), Div(scl.z, ps.z));
        }
        if (gameObject != null) GameObject.RefreshTree(gameObject);
    }
    static float Div(float a, float b) => b == 0 ? a : a / b;

    public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
    public Quaternion localRotation { get => localRot; set => localRot = value; }
    public Vector3 localScale { get => localScl; set => localScl = value; }

    public Vector3 position
    {
        get => parentRef == null ? localPosition : parentRef.TransformPoint(localPosition);
        set => localPosition = parentRef == null ? value : parentRef.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentRef == null ? localRot : parentRef.rotation * localRot;
        set => localRot = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => parentRef == null ? localScl : Vector3.Scale(parentRef.lossyScale, localScl);
    /// <summary>
    /// Setting right or up in this stub turns only about the z axis, using the vector's x and y and
    /// dropping z. Unity sets rotation with Quaternion.FromToRotation from the axis to the given
    /// vector, so a 3D direction gives a different result there.
    /// </summary>
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.Euler(0, 0, Mathf.Atan2(value.y, value.x) * Mathf.Rad2Deg); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.Euler(0, 0, Mathf.Atan2(-value.x, value.y) * Mathf.Rad2Deg); }
    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 v = localPosition + localRot * Vector3.Scale(localScl, p);
        return parentRef == null ? v : parentRef.TransformPoint(v);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (parentRef != null) p = parentRef.InverseTransformPoint(p);
        Vector3 v = Quaternion.Inverse(localRot) * (p - localPosition);
        return new(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
    }
    public void Rotate(Vector3 eulers) => localRot = localRot * Quaternion.Euler(eulers);
    public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle));

    internal virtual void CopyLocal(Transform src)
    {
        localPos = src.localPos; localRot = src.localRot; localScl = src.localScl;
    }

    // Used when a RectTransform replaces this transform on its object.
    internal void TakeOver(Transform old)
    {
        CopyLocal(old);
        parentRef = old.parentRef;
        if (parentRef != null) parentRef.children[parentRef.children.IndexOf(old)] = this;
        children.AddRange(old.children);
        foreach (var c in children) c.parentRef = this;
        old.destroyed = true;
    }
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
    public Vector2 sizeDelta = new(100, 100);
    public Vector2 anchoredPosition;

    internal RectTransform() { }

    Rect ParentRect => parentRef is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

    public Rect rect
    {
        get
        {
            Rect pr = ParentRect;
            Vector2 size = Vector2.Scale(pr.size, anchorMax - anchorMin) + sizeDelta;
            return new Rect(-Vector2.Scale(pivot, size), size);
        }
    }

    // The local position is the pivot's place: the anchor point (between the anchors, by the pivot) plus anchoredPosition.
    public override Vector3 localPosition
    {
        get
        {
            Rect pr = ParentRect;
            Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            Vector2 p = pr.position + Vector2.Scale(pr.size, anchor) + anchoredPosition;
            return new Vector3(p.x, p.y, localPos.z);
        }
        set
        {
            Vector3 cur = localPosition;
            anchoredPosition += new Vector2(value.x - cur.x, value.y - cur.y);
            localPos.z = value.z;
        }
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

    internal override void CopyLocal(Transform src)
    {
        base.CopyLocal(src);
        if (src is RectTransform r)
        {
            anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; anchoredPosition = r.anchoredPosition;
        }
        else anchoredPosition = src.localPos;
    }
}
