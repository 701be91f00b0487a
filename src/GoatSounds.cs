/*
 * Spawns footstep effect prefabs taken from the "Deer" prefab's FootStep component at a hoof
 * position. Steps are throttled to one per 0.06 s across all callers and dropped beyond 35 units
 * from the camera. The first audible step builds the land and water prefab lists once, and a
 * position below the water level plus 0.05 uses the water list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // The goat's hoofbeats borrow the deer's footstep effects: one set for land, one for water.
    internal static class GoatSounds
    {
        private static GameObject[] steps;
        private static float lastStep;
        private static GameObject[] splashes;

        public static void Step(Vector3 at, float pace)
        {
            // lastStep is static, so the 0.06 s gap is shared by every goat, not kept per animal.
            if (Time.time - lastStep < 0.06f) return;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // Well off the camera, a hoof is not heard at all.
            if (cam != null && (cam.position - at).sqrMagnitude > 35f * 35f) return;
            // Updated only after the distance check, so steps dropped for distance don't block a
            // nearby one.
            lastStep = Time.time;
            // Built once. If the deer or its effects are missing, both lists stay empty and later
            // steps spawn nothing.
            if (steps == null)
            {
                List<GameObject> land = new List<GameObject>(), wet = new List<GameObject>();
                GameObject deer = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Deer") : null;
                FootStep fs = deer != null ? deer.GetComponentInChildren<FootStep>(true) : null;
                if (fs != null && fs.m_effects != null)
                    foreach (FootStep.StepEffect e in fs.m_effects)
                    {
                        if (e == null || e.m_effectPrefabs == null) continue;
                        bool water = (e.m_material & FootStep.GroundMaterial.Water) != 0 || e.m_name.ToLower().Contains("water") || e.m_name.ToLower().Contains("swim");
                        // Only the first water effect and the first Default-material land effect
                        // are kept, and later matches are ignored.
                        if (water && wet.Count == 0) wet.AddRange(e.m_effectPrefabs);
                        else if (!water && land.Count == 0 && (e.m_material & FootStep.GroundMaterial.Default) != 0) land.AddRange(e.m_effectPrefabs);
                    }
                steps = land.ToArray();
                splashes = wet.ToArray();
                Plugin.Log("Goat hoofbeats: " + steps.Length + " on land, " + splashes.Length + " in water.");
            }
            GameObject[] use = ZoneSystem.instance != null && at.y < ZoneSystem.instance.m_waterLevel + 0.05f ? splashes : steps;
            foreach (GameObject prefab in use)
            {
                if (prefab == null) continue;
                Object.Instantiate(prefab, at, Quaternion.identity);
            }
        }
    }
}
