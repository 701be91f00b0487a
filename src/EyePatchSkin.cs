using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// The eyepatch's texture, painted in code: grained leather with an emblem of three
    /// interlaced triangles inside a ring, and a matching glow map.
    /// </summary>
    class EyePatchSkin
    {
        public const int Size = 256;
        public Color32[] Colour;
        public Color32[] Glow;

        public static EyePatchSkin Paint()
        {
            // Both arrays are row-major, indexed y·Size + x.
            var skin = new EyePatchSkin { Colour = new Color32[Size * Size], Glow = new Color32[Size * Size] };

            // Three triangles, a third of a turn apart, each pushed a little off the centre.
            var stripes = new List<Vector2[]>();
            for (int i = 0; i < 3; i++)
            {
                float across = i * Mathf.PI * 2f / 3f;
                // i=0 shifts its triangle down by 0.07. All three triangles point up, with their
                // first corner at 90°.
                Vector2 foot = new Vector2(Mathf.Sin(across), -Mathf.Cos(across)) * 0.07f;
                var stripe = new Vector2[3];
                for (int j = 0; j < 3; j++)
                {
                    float angle = (Mathf.PI / 2f) + (j * Mathf.PI * 2f / 3f);
                    stripe[j] = new Vector2(0.5f, 0.5f) + foot + (new Vector2( Mathf.Cos(angle), Mathf.Sin(angle))) * 0.20f;
                }
                stripes.Add(stripe);
            }

            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Samples pixel centres: x=0 gives u = 0.5/256.
                    Vector2 uv = new Vector2((x + 0.5f) / Size, (y + 0.5f) / Size);
                    float radius = Vector2.Distance(uv, new Vector2(0.5f, 0.5f));

                    float grain = 0.5f + 0.5f * Mathf.Sin((uv.x * 71f) + (Mathf.Sin(uv.y * 37f) * 2f)) * Mathf.Cos((uv.y * 67f) + (Mathf.Sin(uv.x * 13f) * 2f));
                    Vector3 leather = Vector3.Lerp(new Vector3(0.09f, 0.06f, 0.035f), new Vector3(0.38f, 0.25f, 0.12f), grain * 0.7f);

                    // Lighter and warmer towards the middle of the patch.
                    leather = Vector3.Lerp(leather, new Vector3(0.52f, 0.36f, 0.16f), Mathf.Clamp01(1f - (radius * 2.2f)) * 0.45f);

                    float emblem = 0f;
                    foreach (var stripe in stripes)
                    {
                        // Max rather than sum keeps overlapping strokes at most 1.
                        emblem = Mathf.Max(emblem, Stroke(uv, stripe, 0.016f));
                    }

                    // A ring around the triangles.
                    emblem = Mathf.Max(emblem, Mathf.Clamp01(1f - (Mathf.Abs(radius - 0.33f) / 0.012f)));
                    float angle = Mathf.Atan2(uv.y - 0.5f, uv.x - 0.5f);
                    // arm is the position within one of 16 sectors of 22.5°. The marks take the
                    // middle half of each sector.
                    float arm = Mathf.Repeat(angle / (Mathf.PI * 2f) * 16f, 1f);

                    // Sixteen marks in a band outside the ring.
                    if (radius > 0.38f && radius < 0.45f && arm > 0.25f && arm < 0.75f)
                    {
                        // A radial bar at the sector centre, or a wavy line at r 0.415 whose
                        // half-width swings from -0.002 to 0.018. Where it is negative, nothing is
                        // printed.
                        float printed = (Mathf.Abs(arm - 0.5f) < 0.06f || Mathf.Abs(radius - 0.415f) < 0.008f + 0.01f * Mathf.Sin(angle * 48f)) ? 1f : 0f;
                        emblem = Mathf.Max(emblem, printed * 0.85f);
                    }

                    // Darker leather at the edge of the patch.
                    if (radius > 0.47f)
                    {
                        leather *= 0.45f;
                    }

                    Vector3 colour = Vector3.Lerp(leather, new Vector3(0.95f, 0.72f, 0.2f), emblem);
                    skin.Colour[y * Size + x] = skin.Rgb(colour);
                    // Glow comes only from the emblem, so bare leather glows black.
                    skin.Glow[y * Size + x] = skin.Rgb(new Vector3(0.55f, 1f, 0.35f) * emblem);
                }
            }

            return skin;
        }

        /// <summary>
        /// How strongly <paramref name="p"/> lies on the outline of triangle <paramref name="t"/>, stroked with the given width.
        /// </summary>
        static float Stroke(Vector2 p, Vector2[] t, float width)
        {
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                Vector2 a = t[i], ab = t[(i + 1) % 3] - a;
                // The corners must be distinct, or sqrMagnitude is zero. Clamping limits the test
                // to the segment.
                float along = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                best = Mathf.Min(best, Vector2.Distance(p, a + ab * along));
            }
            // Strength is 1 on the edge and 0 at width. Width 0.016 is about 4 pixels at 256.
            return Mathf.Clamp01(1f - (best / width));
        }

        Color32 Rgb(Vector3 c)
        {
            // Truncates rather than rounds, so 0.5 becomes 127. Alpha is always opaque.
            return new Color32((byte)(Mathf.Clamp01(c.x) * 255f), (byte)(Mathf.Clamp01(c.y) * 255f), (byte)(Mathf.Clamp01(c.z) * 255f), 255);
        }
    }
}
