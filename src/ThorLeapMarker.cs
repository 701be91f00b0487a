/*
 * Draws an animated landing marker. Place stores the point, builds a looping ring, a vertical line
 * and a point light under this object on first use, and tints them by whether the spot is on the
 * ground. LateUpdate redraws them around the stored point each frame, so nothing shows until Place
 * is called.
 */
using System;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Marks the leap's landing spot with a ring, a light column and a glow.
    internal class ThorLeapMarker : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate writes ring indices 0 to Points-1, so this must match the count the ring is
        /// created with.
        /// </summary>
        private const int Points = 40;
        private LineRenderer ring;
        private LineRenderer column;
        private Light glow;
        private Vector3 point;

        public void Place(Vector3 at, bool onGround)
        {
            point = at;
            // Later calls only move the point and recolor.
            if (ring == null)
            {
                ring = Combat.CreateLine(transform, "ring", Points);
                if (ring != null)
                {
                    ring.loop = true;
                    ring.startWidth = ring.endWidth = 0.18f;
                }
                column = Combat.CreateLine(transform, "column", 2);
                if (column != null)
                {
                    column.startWidth = 0.25f;
                    column.endWidth = 0.05f;
                }
                glow = new GameObject("glow").AddComponent<Light>();
                glow.transform.SetParent(transform, false);
                glow.type = LightType.Point;
                glow.color = new Color(0.55f, 0.8f, 1f);
                glow.range = 8f;
                glow.shadows = LightShadows.None;
            }
            // Blue-white on ground, reddish and more transparent otherwise.
            Color c = onGround ? new Color(0.6f, 0.85f, 1f, 0.95f) : new Color(1f, 0.5f, 0.4f, 0.8f);
            if (ring != null) ring.startColor = ring.endColor = c;
            if (column != null)
            {
                column.startColor = c;
                // Column fades from full alpha at its base to clear at its top.
                column.endColor = new Color(c.r, c.g, c.b, 0f);
            }
        }

        private void LateUpdate()
        {
            if (ring == null) return;
            float now = Time.time;
            // Radius pulses between 2.75 and 3.25.
            float r = 3f + Mathf.Sin(now * 5f) * 0.25f;
            for (int i = 0; i < Points; i++)
            {
                // Adding time turns the ring about one radian per second, and the random j jostles
                // each vertex every frame.
                float a = i * Mathf.PI * 2f / Points + now;
                float j = UnityEngine.Random.Range(-0.12f, 0.12f);
                ring.SetPosition(i, point + new Vector3(Mathf.Cos(a) * (r + j), 0.15f + j * 0.5f, Mathf.Sin(a) * (r + j)));
            }
            if (column != null)
            {
                column.SetPosition(0, point);
                column.SetPosition(1, point + Vector3.up * 12f);
            }
            glow.transform.position = point + Vector3.up * 1f;
            // Intensity flickers between 1.4 and 2.6.
            glow.intensity = 2f + Mathf.Sin(now * 18f) * 0.6f;
        }
    }
}
