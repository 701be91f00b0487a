// Stands in for the game's ZNetScene: the prefabs that can be spawned by name or hash (m_prefabs,
// the vanilla ones added on Awake) and the live networked objects by their ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private int m_namedCount = -1;

    private void Awake()
    {
        instance = this;
        m_instances = new Dictionary<ZDO, ZNetView>();
        foreach (GameObject prefab in VanillaPrefabs.Prefabs)
        {
            if (!m_prefabs.Contains(prefab))
            {
                m_prefabs.Add(prefab);
            }
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        // Re-read when the list has grown or shrunk, so prefabs added later are found.
        if (m_namedCount != m_prefabs.Count)
        {
            m_namedPrefabs.Clear();
            foreach (GameObject prefab in m_prefabs)
            {
                if (prefab != null)
                {
                    m_namedPrefabs.TryAdd(prefab.name.GetStableHashCode(), prefab);
                }
            }
            m_namedCount = m_prefabs.Count;
        }
        return m_namedPrefabs.TryGetValue(hash, out GameObject found) && found != null ? found : null;
    }

    public int GetPrefabHash(GameObject prefab) => Utils.GetPrefabName(prefab).GetStableHashCode();

    public GameObject FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    public GameObject FindInstance(ZDOID id) => ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;

    // The object and its ZDO both go.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    // All of the flat world is loaded.
    public bool IsAreaReady(Vector3 point) => true;
}
