/*
 * Spawns a standalone point light at a position and fades it out over its lifetime, then destroys
 * its own object.
 */
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>A short point light that blooms a white flash onto nearby surfaces - the lightning-struck-the-world-tree beat.</summary>
    internal class Flash : MonoBehaviour
    {
        private Light light;
        private float peak, life, time;

        public static void Spawn(Vector3 at, float intensity, float range, float life)
        {
            GameObject obj = new GameObject("lad_flash");
            obj.transform.position = at;
            Flash flash = obj.AddComponent<Flash>();
            flash.light = obj.AddComponent<Light>();
            flash.light.type = LightType.Point;
            flash.light.color = new Color(0.75f, 0.88f, 1f);
            flash.light.range = range;
            flash.light.shadows = LightShadows.None;
            flash.peak = intensity;
            flash.life = life;
            flash.light.intensity = intensity;
        }

        private void Update()
        {
            time += Time.deltaTime;
            // With life 0.3 s and 0.15 s elapsed, left is 0.5, so intensity is peak times 0.25.
            // Squaring makes the light drop fastest right after the spawn.
            float left = 1f - time / life;
            if (left <= 0f) { Destroy(gameObject); return; }
            light.intensity = peak * left * left;
        }
    }
}
