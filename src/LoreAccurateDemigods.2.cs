/*
 * Short-lived effects drawn with LineRenderers. AirRing.Spawn and ImpactBurst.Spawn each create a
 * new GameObject with their component, fill its fields, build the lines through Combat.CreateLine
 * and schedule the object's destruction. After that, Update animates the lines from the time
 * gathered since spawn. Each spawn stands alone and removes itself.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using NorseDemigods;

namespace LoreAccurateDemigods
{
    internal class AirRing : MonoBehaviour
    {
        private const int Points = 28;

        private LineRenderer ring;
        private Vector3 origin, dir;
        private float delay, size = 1f, opacity = 1f, time;


        public static void Spawn(Vector3 origin, Vector3 dir, float delay, float size = 1f, float opacity = 1f)
        {
            var go = new GameObject("clap_air");
            var a = go.AddComponent<AirRing>();
            a.size = size;
            a.opacity = opacity;
            a.origin = origin;
            a.dir = dir.normalized;
            a.delay = delay;
            a.ring = Combat.CreateLine(go.transform, "air", Points);
            if (a.ring != null)
            {
                a.ring.loop = true;
                a.ring.enabled = false;
            }

            // The object lives 1.2 s whatever the delay, and the ring needs delay plus 0.2 s to
            // play out, so a delay above 1 s cuts the ring short or never shows it.
            UnityEngine.Object.Destroy(go, 1.2f);
        }


        private void Update()
        {
            time += Time.deltaTime;
            // u runs from 0 to 1 over the 0.2 s after the delay; a null ring means CreateLine
            // returned nothing, and then Update does nothing.
            float u = (time - delay) / 0.2f;
            if (ring == null || u < 0f) return;
            if (u > 1f) { ring.enabled = false; return; }
            ring.enabled = true;

            // Decelerates in flight; the whole thing lags the flash.
            float d = 1f - (1f - u) * (1f - u);
            // Ease-out: at u = 0.5, d = 0.75, so the center sits 3.75 × size ahead of origin and
            // the radius is 2.25 × size.
            Vector3 center = origin + dir * (d * 5f * size);
            float radius = (0.3f + d * 2.6f) * size;
            // side and other are both perpendicular to dir, so the ring lies in the plane facing
            // its direction of travel.
            Vector3 side = Vector3.Cross(dir, Vector3.up).normalized;
            Vector3 other = Vector3.Cross(dir, side).normalized;
            for (int i = 0; i < Points; i++)
            {
                float a = i / (float)Points * Mathf.PI * 2f;
                ring.SetPosition(i, center + (side * Mathf.Cos(a) + other * Mathf.Sin(a)) * radius);
            }

            // Alpha ramps up over the first 8% of u, holds, then falls linearly to zero over the
            // last 35%; width shrinks from 0.2 to 0.04 times size.
            float flash = Mathf.Clamp01(u / 0.08f);
            float fade = u < 0.65f ? 1f : (1f - u) / 0.35f;
            float alpha = flash * fade * 0.95f * opacity;
            ring.startColor = ring.endColor = new Color(0.9f, 0.95f, 1f, alpha);
            ring.startWidth = ring.endWidth = (0.16f * (1f - u) + 0.04f) * size;
        }
    }

    internal class ImpactBurst : MonoBehaviour
    {
        private const float Life = 0.18f;

        private LineRenderer[] lines;
        private Vector3[] dirs;
        private float[] speeds;
        private Vector3 origin;
        private float size;
        private float time;

        public static void Spawn(Vector3 at, Vector3 fwd, int count, float size)
        {
            if (Combat.LineMaterial == null) return;
            var go = new GameObject("lad_impact_burst");
            var b = go.AddComponent<ImpactBurst>();
            b.origin = at;
            b.size = size;
            b.lines = new LineRenderer[count];
            b.dirs = new Vector3[count];
            b.speeds = new float[count];
            for (int i = 0; i < count; i++)
            {
                // Adding 1.3 × fwd to a random unit vector tips most streaks toward the forward
                // side; speeds vary each streak's reach by up to 30% either way.
                b.dirs[i] = (UnityEngine.Random.onUnitSphere + fwd * 1.3f).normalized;
                b.speeds[i] = UnityEngine.Random.Range(0.7f, 1.3f);
                b.lines[i] = Combat.CreateLine(go.transform, "streak", 2);
            }

            UnityEngine.Object.Destroy(go, Life + 0.05f);
        }


        private void Update()
        {
            time += Time.deltaTime;
            float u = Mathf.Clamp01(time / Life);
            float t = 1f - (1f - u) * (1f - u);
            Color c = new Color(0.85f, 0.93f, 1f, 1f - u * u);
            for (int i = 0; i < lines.Length; i++)
            {
                LineRenderer l = lines[i];
                if (l == null) continue;
                float reach = size * speeds[i];
                // Tail lags behind the head: the streaks fly outward instead of
                // growing.
                Vector3 head = origin + dirs[i] * (0.2f + t * 1.6f) * reach;
                // At u = 1 the head is at 1.8 × reach and the tail at 0.98 × reach, so a streak
                // that starts 0.1 × reach long ends 0.82 × reach long.
                Vector3 tail = origin + dirs[i] * (0.1f + t * 1.6f * 0.55f) * reach;
                l.SetPosition(0, tail);
                l.SetPosition(1, head);
                l.startColor = l.endColor = c;
                l.startWidth = 0.02f * size;
                // The streak tapers as it vanishes rather than ending blunt.
                l.endWidth = 0.07f * size * (1f - u);
            }
        }
    }

}
