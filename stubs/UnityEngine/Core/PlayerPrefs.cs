// Stands in for Unity's PlayerPrefs: preferences kept in memory.
using System.Collections.Generic;

namespace UnityEngine;

public static class PlayerPrefs
{
    private static readonly Dictionary<string, float> floats = new Dictionary<string, float>();

    public static float GetFloat(string key, float defaultValue) => floats.TryGetValue(key, out float v) ? v : defaultValue;

    public static void SetFloat(string key, float value) => floats[key] = value;
}
