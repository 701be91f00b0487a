/*
 * Paints two 64×64 inventory sprites pixel by pixel, both pivoted at their centre. The eye patch
 * samples an oval from the patch's 256×256 skin colours, drawing a sloped strap outside the oval
 * and leaving every other pixel transparent. The book uses fixed rectangles of leather shaded with
 * Perlin noise, strap bands, buckles and a striped page edge.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

// Inventory icons painted at runtime: the eye patch from its own skin texture with a strap
// across, and the poetry book.
internal static class IconFactory
{
    public static Sprite EyePatch()
    {
        Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        Color32[] eye = EyePatchSkin.Paint().Colour;
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Each pixel is sampled at its centre, so u and v run from 1/128 to 127/128.
                float u = (x + 0.5f) / 64f;
                float v = (y + 0.5f) / 64f;

                // An oval cut from the patch's skin texture.
                float dx = (u - 0.5f) / 0.42f;
                float dy = (v - 0.5f) / 0.34f;
                Color pixel = new Color(0f, 0f, 0f, 0f);
                // The oval reaches 0.42 from the centre horizontally and 0.34 vertically. dx and
                // dy map onto the whole skin texture: at the centre pixel (x 32), u is 0.5078, dx
                // is about 0.0186, and eu = (0.0093 + 0.5) × 256, which is 130.
                if (dx * dx + dy * dy <= 1f)
                {
                    int eu = Mathf.Clamp((int)((dx * 0.5f + 0.5f) * 256f), 0, 255);
                    int ev = Mathf.Clamp((int)((dy * 0.5f + 0.5f) * 256f), 0, 255);
                    pixel = eye[ev * 256 + eu];
                }
                else if (Mathf.Abs(v - (0.62f - (u - 0.5f) * 0.25f)) < 0.035f)
                {
                    // The strap across, in plain leather.
                    pixel = new Color(0.25f, 0.15f, 0.08f, 1f);
                }

                texture.SetPixel(x, y, pixel);
            }
        }

        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
    }

    /// <summary>The poetry book: a leather block with two straps and their buckles, and the
    /// page edge at the side.</summary>
    public static Sprite Book()
    {
        Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        Color clear = new Color(0f, 0f, 0f, 0f);
        Color leather = new Color(0.45f, 0.20f, 0.10f, 1f);
        Color strap = new Color(0.25f, 0.11f, 0.05f, 1f);
        Color pages = new Color(0.93f, 0.89f, 0.80f, 1f);
        Color brass = new Color(0.15f, 0.14f, 0.13f, 1f);
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                Color pixel = clear;
                // The cover covers x 10–50 and y 8–56. The page strip sits just right of it (x
                // 51–54) and is two rows shorter at each end.
                bool onBook = x >= 10 && x <= 50 && y >= 8 && y <= 56;
                bool onPages = x > 50 && x <= 54 && y >= 10 && y <= 54;
                if (onBook)
                {
                    // Noise darkens the leather by up to 15%. Multiplying a Color also scales its
                    // alpha, so alpha is set back to 1 afterwards.
                    pixel = leather * (0.85f + 0.15f * Mathf.PerlinNoise(x * 0.3f, y * 0.3f));
                    pixel.a = 1f;
                    if ((y >= 18 && y <= 22) || (y >= 42 && y <= 46))
                    {
                        pixel = strap;
                    }

                    // Buckles are checked after straps so they are drawn on top. Each one covers
                    // the five strap rows plus two rows above and two below.
                    if (x >= 34 && x <= 40 && ((y >= 16 && y <= 24) || (y >= 40 && y <= 48)))
                    {
                        pixel = brass;
                    }
                }
                else if (onPages)
                {
                    // Every third row is darkened to 85% to suggest separate leaves. Alpha is
                    // reset for the same reason as the leather.
                    pixel = pages * (y % 3 == 0 ? 0.85f : 1f);
                    pixel.a = 1f;
                }

                texture.SetPixel(x, y, pixel);
            }
        }

        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
    }
}
