// Stands in for Jotunn's holder of its own prefabs: one inactive root GameObject, so the prefabs
// made and copied under it don't run, as prefabs in Unity don't.
using UnityEngine;

namespace Jotunn.Utils;

internal static class PrefabContainer
{
    private static GameObject root;

    internal static Transform Root
    {
        get
        {
            // Made again after the engine has been reset.
            if (root == null)
            {
                root = new GameObject("_JotunnPrefabs");
                root.SetActive(false);
                Object.DontDestroyOnLoad(root);
            }
            return root.transform;
        }
    }
}
