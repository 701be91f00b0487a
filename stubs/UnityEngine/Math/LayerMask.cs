// Stands in for Unity's LayerMask and Space: layer names numbered on first use after Unity's built-in ones
// ("Default" 0, "TransparentFX" 1, "Ignore Raycast" 2), and bit masks.
using System.Collections.Generic;

namespace UnityEngine;

public struct LayerMask
{
    private static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast" };

    public int value;

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int mask) => new LayerMask { value = mask };

    // The layer's number, given to a new name in the order asked (up to 32 layers); -1 when all are taken.
    public static int NameToLayer(string layerName)
    {
        int i = names.IndexOf(layerName);
        if (i >= 0) return i;
        if (names.Count >= 32 || string.IsNullOrEmpty(layerName)) return -1;
        names.Add(layerName);
        return names.Count - 1;
    }

    public static string LayerToName(int layer) => layer >= 0 && layer < names.Count ? names[layer] : "";

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string n in layerNames)
        {
            int layer = NameToLayer(n);
            if (layer >= 0) mask |= 1 << layer;
        }
        return mask;
    }
}

public enum Space
{
    World,
    Self
}
