// Stands in for Unity's Object: the base of every engine object (name, instance id, hide flags), cloning
// through Instantiate, destruction through Destroy, and the rule that a destroyed object equals null.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Object
{
    private static int lastId;
    private int id = ++lastId;
    private string objectName = "";
    internal bool engineDestroyed;

    public virtual string name
    {
        get => objectName;
        set => objectName = value;
    }

    public HideFlags hideFlags { get; set; }

    public int GetInstanceID() => id;

    /// The copy Instantiate returns for an object that is not a GameObject or a Component.
    internal virtual Object EngineCopy() => (Object)MemberwiseClone();

    internal void EngineNewId() => id = ++lastId;

    public override string ToString() => name + " (" + GetType().FullName + ")";

    public override bool Equals(object other) => other is Object o ? this == o : other == null && engineDestroyed;

    public override int GetHashCode() => base.GetHashCode();

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = (object)a == null || a.engineDestroyed;
        bool bNull = (object)b == null || b.engineDestroyed;
        if (aNull || bNull) return aNull && bNull;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object o) => (object)o != null && !o.engineDestroyed;

    public static T Instantiate<T>(T original) where T : Object
    {
        T copy = Copy(original);
        if (original is GameObject || original is Component)
        {
            Transform from = Root(original).transform, to = Root(copy).transform;
            to.SetPositionAndRotation(from.position, from.rotation);
            EngineLoop.Activate(Root(copy));
        }
        return copy;
    }

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        T copy = Copy(original);
        Transform from = Root(original).transform, to = Root(copy).transform;
        if (worldPositionStays) to.SetPositionAndRotation(from.position, from.rotation);
        to.SetParent(parent, worldPositionStays);
        EngineLoop.Activate(Root(copy));
        return copy;
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Instantiate(original, position, rotation, null);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
    {
        T copy = Copy(original);
        Transform to = Root(copy).transform;
        to.SetParent(parent, false);
        to.SetPositionAndRotation(position, rotation);
        EngineLoop.Activate(Root(copy));
        return copy;
    }

    private static GameObject Root(Object o) => o as GameObject ?? ((Component)o).gameObject;

    /// Copies an asset with EngineCopy, or the whole hierarchy under a GameObject (or a component's
    /// GameObject), without running any message yet.
    private static T Copy<T>(T original) where T : Object
    {
        if (original is GameObject || original is Component)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(Root(original).transform, null, map);
            copy.name = Root(original).name + " (Clone)";
            foreach (Object made in map.Values)
            {
                if (made is Component c && !(c is Transform)) Repoint(c, map);
            }
            return (T)map[original];
        }
        Object asset = original.EngineCopy();
        asset.EngineNewId();
        asset.name = original.name + " (Clone)";
        return (T)asset;
    }

    private static GameObject CopyTree(Transform from, Transform parent, Dictionary<Object, Object> map)
    {
        GameObject go = from.gameObject.EngineClone();
        map[from.gameObject] = go;
        foreach (Component c in from.gameObject.components)
        {
            Component made = c.EngineClone(go);
            go.components.Add(made);
            map[c] = made;
        }
        go.EngineSetTransform((Transform)go.components[0]);
        go.transform.EngineAttach(parent);
        foreach (Transform child in from.children) CopyTree(child, go.transform, map);
        foreach (Component made in go.components) EngineLoop.Register(made);
        return go;
    }

    /// Points the copied component's fields (and the items of its arrays and lists, which are copied)
    /// at the copies of the objects they referenced inside the copied hierarchy.
    private static void Repoint(Component c, Dictionary<Object, Object> map)
    {
        foreach (var field in EngineLoop.Fields(c.GetType()))
        {
            object value = field.GetValue(c);
            if (value is Object o)
            {
                if (map.TryGetValue(o, out Object to)) field.SetValue(c, to);
            }
            else if (value is Array array)
            {
                var copy = (Array)array.Clone();
                if (copy is Object[] items) RepointItems(items, map);
                field.SetValue(c, copy);
            }
            else if (value is System.Collections.IList list && value.GetType().IsGenericType)
            {
                var copy = (System.Collections.IList)Activator.CreateInstance(value.GetType(), list);
                for (int i = 0; i < copy.Count; i++)
                {
                    if (copy[i] is Object item && map.TryGetValue(item, out Object to)) copy[i] = to;
                }
                field.SetValue(c, copy);
            }
        }
    }

    private static void RepointItems(Object[] items, Dictionary<Object, Object> map)
    {
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] is Object item && map.TryGetValue(item, out Object to)) items[i] = to;
        }
    }

    public static void Destroy(Object obj) => Destroy(obj, 0f);

    /// Destroys at the end of the frame (after the delay, in game time).
    public static void Destroy(Object obj, float t)
    {
        if ((object)obj != null) EngineLoop.DestroyLater(obj, t);
    }

    public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

    /// <summary>
    /// allowDestroyingAssets is ignored and anything is destroyed at once; Unity refuses to destroy
    /// an asset unless that flag is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
    {
        if ((object)obj != null) EngineLoop.DestroyNow(obj);
    }

    /// <summary>
    /// For a child object this marks the root of its hierarchy as kept, unlike Unity, which accepts
    /// only root GameObjects (or their components) and warns otherwise.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        Transform t = go != null ? go.transform : null;
        while (t != null && t.parentTransform != null) t = t.parentTransform;
        if (t != null) t.gameObject.kept = true;
    }

    /// <summary>
    /// sortMode is ignored, so the order is whatever EngineLoop.Find gives; in Unity,
    /// FindObjectsSortMode.InstanceID sorts the result by instance id.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => EngineLoop.Find<T>().ToArray();

    public static T FindObjectOfType<T>() where T : Object
    {
        List<T> found = EngineLoop.Find<T>();
        return found.Count > 0 ? found[0] : null;
    }

    public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.Find<T>().ToArray();
}
