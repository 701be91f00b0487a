// Stands in for Unity's Transform: a node in the hierarchy keeping its local position, rotation and
// scale; world values are computed through the parent chain.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    private Vector3 localPos;
    private Quaternion localRot = Quaternion.identity;
    private Vector3 localScl = Vector3.one;
    internal Transform parentTransform;
    internal List<Transform> children = new List<Transform>();

    public virtual Vector3 localPosition
    {
        get => localPos;
        set => localPos = value;
    }

    public Quaternion localRotation
    {
        get => localRot;
        set => localRot = value.normalized;
    }

    public Vector3 localScale
    {
        get => localScl;
        set => localScl = value;
    }

    public Transform parent
    {
        get => parentTransform;
        set => SetParent(value, true);
    }

    public int childCount => children.Count;

    public Transform GetChild(int index) => children[index];

    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

    public void SetParent(Transform parent) => SetParent(parent, true);

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            EngineAttach(parent);
            position = pos;
            rotation = rot;
            if (parent != null)
            {
                Vector3 above = parent.lossyScale;
                scale = new Vector3(scale.x / above.x, scale.y / above.y, scale.z / above.z);
            }
            localScale = scale;
        }
        else
        {
            EngineAttach(parent);
        }
        EngineLoop.Activate(gameObject);
    }

    public void SetAsLastSibling()
    {
        // On a root transform this does nothing, unlike Unity, which moves a root object to the
        // end of its scene's root objects.
        if (parentTransform == null) return;
        parentTransform.children.Remove(this);
        parentTransform.children.Add(this);
    }

    /// Follows a path of child names ("a/b/c") below this transform.
    public Transform Find(string n)
    {
        Transform at = this;
        foreach (string part in n.Split('/'))
        {
            at = at.children.Find(c => c.name == part);
            if (at == null) return null;
        }
        return at;
    }

    public Vector3 position
    {
        get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
        set => localRot = (parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value).normalized;
    }

    public Vector3 lossyScale => parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);

    public Vector3 eulerAngles
    {
        get => rotation.eulerAngles;
        set => rotation = Quaternion.Euler(value);
    }

    public Vector3 localEulerAngles
    {
        get => localRot.eulerAngles;
        set => localRot = Quaternion.Euler(value);
    }

    public Vector3 forward
    {
        get => rotation * Vector3.forward;
        set => rotation = Quaternion.LookRotation(value);
    }

    public Vector3 right => rotation * Vector3.right;

    public Vector3 up => rotation * Vector3.up;

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            Matrix4x4 local = Matrix4x4.TRS(localPosition, localRot, localScl);
            return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
    {
        Quaternion turn = Quaternion.Euler(eulers);
        if (relativeTo == Space.Self) localRot = localRot * turn;
        else rotation = turn * rotation;
    }

    public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
    {
        Quaternion turn = Quaternion.AngleAxis(angle, axis);
        if (relativeTo == Space.Self) localRot = localRot * turn;
        else rotation = turn * rotation;
    }

    public Vector3 TransformPoint(Vector3 point)
    {
        Vector3 p = localPosition + localRot * Vector3.Scale(localScl, point);
        return parentTransform == null ? p : parentTransform.TransformPoint(p);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        if (parentTransform != null) point = parentTransform.InverseTransformPoint(point);
        return Unscale(Quaternion.Inverse(localRot) * (point - localPosition));
    }

    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

    public Vector3 TransformVector(Vector3 vector)
    {
        Vector3 v = localRot * Vector3.Scale(localScl, vector);
        return parentTransform == null ? v : parentTransform.TransformVector(v);
    }

    public Vector3 InverseTransformVector(Vector3 vector)
    {
        if (parentTransform != null) vector = parentTransform.InverseTransformVector(vector);
        return Unscale(Quaternion.Inverse(localRot) * vector);
    }

    private Vector3 Unscale(Vector3 v) => new Vector3(v.x / localScl.x, v.y / localScl.y, v.z / localScl.z);

    /// Moves this transform under the parent (at the end of its children), keeping local values.
    internal void EngineAttach(Transform parent)
    {
        parentTransform?.children.Remove(this);
        parentTransform = parent;
        parent?.children.Add(this);
    }

    /// Takes the place of the GameObject's old transform: its local values, parent and children.
    internal void EngineTake(Transform old)
    {
        localPosition = old.localPosition;
        localRot = old.localRot;
        localScl = old.localScl;
        parentTransform = old.parentTransform;
        if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
        children = old.children;
        foreach (Transform child in children) child.parentTransform = this;
        old.engineDestroyed = true;
    }

    internal override Component EngineClone(GameObject owner)
    {
        var copy = (Transform)base.EngineClone(owner);
        copy.parentTransform = null;
        copy.children = new List<Transform>();
        return copy;
    }
}
