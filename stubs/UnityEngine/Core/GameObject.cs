// Stands in for Unity's GameObject: a named node holding a Transform and its other components, with its
// own active flag, a layer, component lookups (by class or interface) and primitives.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal List<Component> components = new List<Component>();
    internal bool active = true;
    internal bool kept;
    private Transform engineTransform;

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        AddComponent(typeof(Transform));
        EngineLoop.Track(this);
        foreach (Type type in components) AddComponent(type);
    }

    public Transform transform => engineTransform;

    public GameObject gameObject => this;

    /// <summary>
    /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error for others.
    /// </summary>
    public int layer { get; set; }

    public bool activeSelf => active;

    public bool activeInHierarchy
    {
        get
        {
            for (Transform t = engineTransform; t != null; t = t.parentTransform)
            {
                if (!t.gameObject.active) return false;
            }
            return true;
        }
    }

    public void SetActive(bool value)
    {
        if (active == value) return;
        active = value;
        EngineLoop.Activate(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        foreach (RequireComponent need in componentType.GetCustomAttributes(typeof(RequireComponent), true))
        {
            if (!components.Exists(need.m_Type0.IsInstanceOfType)) AddComponent(need.m_Type0);
        }
        var c = (Component)Activator.CreateInstance(componentType);
        c.engineGameObject = this;
        if (c is Transform t)
        {
            // A RectTransform takes the place of the plain Transform.
            if (engineTransform != null) t.EngineTake(engineTransform);
            engineTransform = t;
            if (components.Count > 0) components[0] = t;
            else components.Add(t);
            return t;
        }
        components.Add(c);
        EngineLoop.Register(c);
        EngineLoop.Refresh(c);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in components)
        {
            if (c is T found) return found;
        }
        return default;
    }

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public T[] GetComponents<T>()
    {
        var found = new List<T>();
        foreach (Component c in components)
        {
            if (c is T t) found.Add(t);
        }
        return found.ToArray();
    }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

    /// Depth first from this object; without includeInactive, objects switched off below (and including)
    /// this one are skipped.
    public T GetComponentInChildren<T>(bool includeInactive)
    {
        var found = new List<T>();
        Collect(engineTransform, includeInactive, found, true);
        return found.Count > 0 ? found[0] : default;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var found = new List<T>();
        Collect(engineTransform, includeInactive, found, false);
        return found.ToArray();
    }

    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
    {
        result.Clear();
        Collect(engineTransform, includeInactive, result, false);
    }

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (Transform t = engineTransform; t != null; t = t.parentTransform)
        {
            if (!includeInactive && !t.gameObject.active) continue;
            T found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }

    private static bool Collect<T>(Transform t, bool includeInactive, List<T> into, bool first)
    {
        if (!includeInactive && !t.gameObject.active) return false;
        foreach (Component c in t.gameObject.components)
        {
            if (c is T found)
            {
                into.Add(found);
                if (first) return true;
            }
        }
        foreach (Transform child in t.children)
        {
            if (Collect(child, includeInactive, into, first) && first) return true;
        }
        return false;
    }

    internal GameObject EngineClone()
    {
        var copy = (GameObject)MemberwiseClone();
        copy.EngineNewId();
        copy.components = new List<Component>();
        copy.engineTransform = null;
        EngineLoop.Track(copy);
        return copy;
    }

    internal void EngineSetTransform(Transform t) => engineTransform = t;

    /// A GameObject with a MeshFilter holding a primitive mesh of that shape (one unit across), a
    /// MeshRenderer and the matching collider.
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = Primitives.Make(type);
        go.AddComponent<MeshRenderer>();
        switch (type)
        {
            case PrimitiveType.Sphere:
                go.AddComponent<SphereCollider>().radius = 0.5f;
                break;
            case PrimitiveType.Cylinder:
                CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
                capsule.radius = 0.5f;
                capsule.height = 2f;
                break;
            default:
                go.AddComponent<BoxCollider>().size = Vector3.one;
                break;
        }
        return go;
    }
}
