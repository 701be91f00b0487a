/*
 * Makes a 4×4 texture without mipmaps, filled with one colour. Each call returns a new texture, so
 * each material gets its own.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

// Small solid-colour textures for the generated models.
internal static class TextureTools
{
    public static Texture2D Solid(Color color)
    {
        Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[16];
        for (int i = 0; i < 16; i++)
        {
            pixels[i] = color;
        }

        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }
}
