// Stands in for Jotunn's PrefabManager: makes empty and copied prefabs under an inactive container,
// keeps its own prefabs by name and adds them to ZNetScene.m_prefabs, finds prefabs (its own, then
// the game's), and raises OnVanillaPrefabsAvailable when the host says the game's prefabs exist.
using System;
using System.Collections.Generic;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers;

public class PrefabManager
{
    private static PrefabManager instance;
    private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

    public static PrefabManager Instance => instance ??= new PrefabManager();

    public static event Action OnVanillaPrefabsAvailable;

    /// Stand-in: the host calls this once the game's prefabs exist (ZNetScene and ObjectDB are
    /// awake).
    public static void RaiseVanillaPrefabsAvailable()
    {
        OnVanillaPrefabsAvailable?.Invoke();
    }

    /// A cube with its collider (and a ZNetView) under the inactive container.
    public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
    {
        GameObject prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        prefab.name = name;
        prefab.transform.SetParent(PrefabContainer.Root, false);
        if (addZNetView)
        {
            prefab.AddComponent<ZNetView>();
        }
        return prefab;
    }

    /// A copy of the named prefab under the inactive container, so the copy doesn't run.
    public GameObject CreateClonedPrefab(string name, string baseName)
    {
        GameObject source = GetPrefab(baseName);
        if (source == null)
        {
            Logger.LogWarning("No prefab " + baseName + " to copy for " + name);
            return null;
        }
        return CreateClonedPrefab(name, source);
    }

    public GameObject CreateClonedPrefab(string name, GameObject prefab)
    {
        GameObject copy = Object.Instantiate(prefab, PrefabContainer.Root, false);
        copy.name = name;
        copy.GetComponent<ItemDrop>()?.TakeOwnItemData(copy);
        return copy;
    }

    public void AddPrefab(GameObject prefab)
    {
        prefabs[prefab.name] = prefab;
        Sync();
    }

    /// Its own prefab of that name, else the game's.
    public GameObject GetPrefab(string name)
    {
        if (prefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
        {
            return prefab;
        }
        return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
    }

    // Adds its prefabs that the current ZNetScene lacks (not those destroyed by an engine reset).
    internal void Sync()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null)
        {
            return;
        }
        foreach (GameObject prefab in prefabs.Values)
        {
            if (prefab != null && !scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
        }
    }

    public static class Cache
    {
        /// Every loaded prefab's component of that type (the prefab itself for GameObject), by
        /// prefab name: the game's prefabs, its items, then Jotunn's own.
        public static Dictionary<string, Object> GetPrefabs(Type type)
        {
            Dictionary<string, Object> found = new Dictionary<string, Object>();
            List<GameObject> all = new List<GameObject>();
            if (ZNetScene.instance != null)
            {
                all.AddRange(ZNetScene.instance.m_prefabs);
            }
            if (ObjectDB.instance != null)
            {
                all.AddRange(ObjectDB.instance.m_items);
            }
            all.AddRange(Instance.prefabs.Values);
            foreach (GameObject prefab in all)
            {
                if (prefab == null || found.ContainsKey(prefab.name))
                {
                    continue;
                }
                Object match = type == typeof(GameObject) ? prefab
                    : Array.Find(prefab.GetComponents<Component>(), type.IsInstanceOfType);
                if (match != null)
                {
                    found.Add(prefab.name, match);
                }
            }
            return found;
        }
    }
}
