/*
 * Paints a 512 by 512 scale texture into two row-major Color32 arrays, computing each pixel from
 * its u and v alone. Paint visits every pixel once. Wave supplies warped sine patterns that Smooth
 * eases into 0 to 1 blends. Rgb clamps the summed colour into bytes. The glow array is filled with
 * opaque black.
 */
using UnityEngine;

namespace LoreAccurateDemigods
{
    // The serpent's skin: dark blue-grey scales, lighter along the middle of the texture, with
    // dark seams between; the glow map is left black.
    internal class SerpentSkin
    {
        public const int Size = 512;
        public Color32[] Colour;
        public Color32[] Glow;

        public static SerpentSkin Paint()
        {
            SerpentSkin skin = new SerpentSkin();
            skin.Colour = new Color32[Size * Size];
            skin.Glow = new Color32[Size * Size];

            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    {
                        // Scales in rows, 14 down and 12 across, each row shifted by half a
                        // scale; each scale a lit dome with a bright rim.
                        float u = x / (float)Size;
                        float v = y / (float)Size;
                        float row = v * 14f;
                        // Odd rows shift by half a scale; even rows shift by whole scales, which
                        // changes nothing.
                        float offset = Mathf.Floor(row) * 0.5f;
                        float across = u * 12f + offset;
                        float nearest = across - Mathf.Floor(across) - 0.5f;
                        float inside = row - Mathf.Floor(row) - 0.5f;
                        // An elliptical distance from the scale's centre, set 0.15 up the row. At
                        // nearest 0 and inside -0.15 it is 0, so relief is 1 and the colour is
                        // scaled by 1.1.
                        float dome = Mathf.Sqrt(nearest * nearest * 1.4f + (inside + 0.15f) * (inside + 0.15f) * 2.2f);
                        float relief = Mathf.Clamp01(1f - dome * 1.5f);
                        // The rim is brightest where dome is 0.55 and gone 0.11 either side of it.
                        float rim = Mathf.Clamp01(1f - Mathf.Abs(dome - 0.55f) * 9f);

                        float nap = Smooth(Wave(u * 3f, v * 2f) * 0.6f + Wave(u * 7f + 0.3f, v * 5f) * 0.4f);
                        // 1 at u = 0.5, falling to 0 by u = 0.25 and u = 0.75, so the middle band
                        // of the texture turns grey.
                        float armour = Mathf.Clamp01(1f - Mathf.Abs(u - 0.5f) * 4f);

                        Vector3 scaleDeep = new Vector3(0.035f, 0.045f, 0.08f);
                        Vector3 scaleLight = new Vector3(0.08f, 0.13f, 0.28f);
                        Vector3 scaleGleam = new Vector3(0.14f, 0.2f, 0.34f);
                        Vector3 colour = Vector3.Lerp(scaleDeep, Vector3.Lerp(scaleLight, scaleGleam, Smooth(Wave(u * 11f, v * 9f))), nap * 0.75f);
                        colour = Vector3.Lerp(colour, new Vector3(0.24f, 0.28f, 0.38f), armour * 0.7f);
                        colour *= 0.6f + 0.5f * relief;
                        // The skin between the scales is the shadow line
                        float seams = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Abs(Mathf.Repeat(u, 0.5f) - 0.25f)) * 8f);
                        float along = Mathf.Repeat(v * 5f, 1f);
                        // Seams darken by up to 55 percent near u = 0.25 and u = 0.75, but only in
                        // the first sixth of each fifth of v.
                        colour *= 1f - seams * 0.55f * Mathf.Clamp01(1f - along * 6f);
                        colour += new Vector3(0.03f, 0.06f, 0.11f) * rim;

                        float grain = Wave(u * 61f, v * 53f) * 0.03f;
                        colour += new Vector3(grain, grain, grain);

                        skin.Colour[y * Size + x] = Rgb(colour);
                        skin.Glow[y * Size + x] = new Color32(0, 0, 0, 255);
                    }
                }
            }
            return skin;
        }

        // A continuous fabric of interlocking waves rather than a rectangular tile grid.
        private static float Wave(float u, float v)
        {
            return Mathf.Sin(u * 6.283f + Mathf.Sin(v * 6.283f) * 1.3f)
                 * Mathf.Cos(v * 6.283f + Mathf.Sin(u * 6.283f) * 0.9f);
        }

        private static float Smooth(float w)
        {
            // Maps Wave's -1 to 1 range onto 0 to 1 with eased ends.
            return Mathf.SmoothStep(0f, 1f, w * 0.5f + 0.5f);
        }

        private static Color32 Rgb(Vector3 c)
        {
            // Values outside 0 to 1 are clamped before the byte cast, which truncates, so only
            // exactly 1 gives 255.
            return new Color32((byte)(Mathf.Clamp01(c.x) * 255f), (byte)(Mathf.Clamp01(c.y) * 255f), (byte)(Mathf.Clamp01(c.z) * 255f), 255);
        }
    }
}
