// Stands in for the game's ClutterSystem: the list of clutter (grass and the like) kept as set;
// nothing is scattered or drawn.
using System.Collections.Generic;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public class Clutter
    {
        public string m_name = "";
        public GameObject m_prefab;
    }

    public List<Clutter> m_clutter = new List<Clutter>();

    public static ClutterSystem instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}
