/*
 * Decides whether a boss counts as beaten, first by its world key and otherwise by trophies
 * hanging on boss altar stands. Altar contents are rescanned at most every five seconds and cached
 * as trophy name hashes, so checks between scans reuse one set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>Whether a boss counts as beaten: its world key is set, or its trophy hangs on a boss altar.</summary>
internal static class Progress
{
    private static readonly HashSet<int> onAltar = new();
    /// <summary>
    /// Starts far in the past so the first check always scans.
    /// </summary>
    private static float nextLook = -999;

    public static bool BossDown(string worldKey, string trophy)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(worldKey))
            return true;
        LookAtAltar();
        return trophy != null && onAltar.Contains(trophy.GetStableHashCode());
    }

    private static void LookAtAltar()
    {
        if (Time.time < nextLook) return;
        nextLook = Time.time + 5f;
        onAltar.Clear();
        foreach (var stone in UnityEngine.Object.FindObjectsByType<BossStone>(
            FindObjectsSortMode.None))
        {
            var stand = stone ? stone.m_itemStand : null;
            if (stand != null && stand.HaveAttachment())
                onAltar.Add(stand.GetAttachedItem().GetStableHashCode());
        }
    }
}
