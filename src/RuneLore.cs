/*
 * Static tables for eight lands, indexed by the numbered land constants: a localization key, two
 * shimmer tones, and which ghost creatures come and how many. Slot 0 of each array sits below the
 * first land. Shimmer blends a land's two tones back and forth, and GhostScale enlarges only
 * Moose.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>Eight runestones, one per biome: each gathers that land's ghosts about it when struck.</summary>
    internal static class RuneLore
    {
        /// <summary>
        /// These values double as indexes into every array below, so each land needs an entry in
        /// each array at the same position.
        /// </summary>
        public const int Meadows = 1, BlackForest = 2, Swamp = 3, Mountain = 4, Plains = 5, Mistlands = 6, AshLands = 7, DeepNorth = 8;

        /// <summary>
        /// Looked up by land constant; slot 0 belongs to no land.
        /// </summary>
        public static readonly string[] Names =
        {
            "", "lad_land_meadows", "lad_land_blackforest", "lad_land_swamp", "lad_land_mountains",
            "lad_land_plains", "lad_land_mistlands", "lad_land_ashlands", "lad_land_deepnorth"
        };

        //Each land's shimmer runs between two tones, indexed by land
        public static readonly Color[] ColorA =
        {
            new Color(1f, 0.80f, 0.30f), new Color(0.85f, 1f, 0.25f), new Color(0.12f, 0.55f, 0.25f), new Color(0.6f, 0.38f, 0.15f), new Color(1f, 1f, 1f),
            new Color(1f, 0.55f, 0.10f), new Color(0.65f, 0.25f, 1f), new Color(1f, 0.15f, 0.05f), new Color(0.08f, 0.15f, 0.65f)
        };

        /// <summary>
        /// Pairs with ColorA position by position, e.g. Plains (5) runs between white and a light
        /// blue.
        /// </summary>
        public static readonly Color[] ColorB =
        {
            new Color(1f, 0.97f, 0.80f), new Color(0.45f, 0.90f, 0.20f), new Color(0.30f, 0.75f, 0.40f), new Color(0.8f, 0.55f, 0.28f), new Color(0.35f, 0.65f, 1f),
            new Color(0.40f, 0.95f, 0.25f), new Color(1f, 0.92f, 1f), new Color(1f, 0.55f, 0.10f), new Color(0.20f, 0.35f, 0.95f)
        };

        /// <summary>Ghost counts and creature prefabs per land.</summary>
        public static readonly KeyValuePair<string[], int>[][] Ghosts =
        {
            new KeyValuePair<string[], int>[0],
            new[] { Pair(3, "Boar") },
            new[] { Pair(2, "Greydwarf") },
            new[] { Pair(2, "Draugr") },
            new[] { Pair(1, "Hatchling"), Pair(1, "Wolf") },
            new[] { Pair(2, "Goblin") },
            new[] { Pair(1, "DvergerMage", "DvergerMageFire", "DvergerMageIce") },
            new[] { Pair(4, "Charred_Archer", "Charred_Archer_Fader") },
            new[] { Pair(1, "Moose", "Eikthyr") }
        };

        /// <summary>
        /// Every prefab other than Moose keeps its normal size.
        /// </summary>
        public static float GhostScale(string prefab) { return prefab == "Moose" ? 1.5f : 1f; }

        /// <summary>
        /// The count comes first so the prefab names can be a params list; the pair stores the
        /// prefabs as its Key and the count as its Value.
        /// </summary>
        private static KeyValuePair<string[], int> Pair(int count, params string[] prefabs)
        { return new KeyValuePair<string[], int>(prefabs, count); }

        /// <summary>A land's shimmer, swinging between its two tones.</summary>
        public static Color Shimmer(int biome, float time) { return Color.Lerp(ColorA[biome], ColorB[biome], Mathf.PingPong(time, 1f)); }
    }
}
