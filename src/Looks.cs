using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace LoreAccurateDemigods
{
    internal static class Looks
    {
        // Puts a whole hierarchy on one layer, leaving objects with colliders as they are.
        public static void SetLayer(GameObject go, int layer)
        {
            if (go == null || layer < 0)
            {
                return;
            }
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                // Objects with a collider keep their layer, because the layer decides what that
                // collider hits.
                if (t.GetComponent<Collider>() == null)
                {
                    t.gameObject.layer = layer;
                }
            }
        }
    }
}
