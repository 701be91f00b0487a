// Stands in for the game's Utils: small helpers, computed plainly.
using UnityEngine;

public static class Utils
{
    // Distance on the ground plane, heights left out.
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    // A clone's name without the "(Clone)" and any other bracketed suffix: the prefab's name.
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return cut >= 0 ? name.Substring(0, cut).TrimEnd() : name;
    }

    public static Camera GetMainCamera() => Camera.main;

    // The first transform with that name below the given one, searched depth first.
    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName)
            {
                return child;
            }
            Transform found = FindChild(child, aName);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
