// Stands in for Unity's Texture, Texture2D, RenderTexture, Graphics and Sprite: textures keep their
// pixels (bottom row first) and settings; Blit samples one texture into a render texture and
// ReadPixels copies the active one back; drawing meshes draws nothing.
using UnityEngine.Rendering;

namespace UnityEngine;

public enum FilterMode
{
    Bilinear,
    Trilinear,
}

public enum TextureWrapMode
{
    Repeat,
    Clamp,
}

public enum TextureFormat
{
    RGBA32,
}

public enum RenderTextureFormat
{
    ARGB32,
}

public enum RenderTextureReadWrite
{
    sRGB,
}

public enum SpriteMeshType
{
    FullRect,
    Tight,
}

public class Texture : Object
{
    internal Color[] pixels = new Color[0];

    public int width { get; internal set; }

    public int height { get; internal set; }

    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

    public TextureWrapMode wrapMode { get; set; }

    public int anisoLevel { get; set; } = 1;

    internal void Size(int w, int h)
    {
        width = w;
        height = h;
        pixels = new Color[w * h];
    }

    // The pixel at (x, y), wrapped or clamped by wrapMode.
    internal Color At(int x, int y)
    {
        if (wrapMode == TextureWrapMode.Repeat)
        {
            x = ((x % width) + width) % width;
            y = ((y % height) + height) % height;
        }
        return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    }

    // Bilinear filtering between the four pixel centres around (u, v).
    internal Color Sample(float u, float v)
    {
        float x = u * width - 0.5f, y = v * height - 0.5f;
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
        float fx = x - x0, fy = y - y0;
        Color below = Color.Lerp(At(x0, y0), At(x0 + 1, y0), fx);
        Color above = Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), fx);
        return Color.Lerp(below, above, fy);
    }

    internal override Object EngineCopy()
    {
        var copy = (Texture)MemberwiseClone();
        copy.pixels = (Color[])pixels.Clone();
        return copy;
    }
}

public class Texture2D : Texture
{
    private static Texture2D white, black;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
    {
    }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
    {
    }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
    {
        Size(width, height);
        format = textureFormat;
        mipmapCount = mipChain ? 1 + (int)System.Math.Log2(System.Math.Max(1, System.Math.Max(width, height))) : 1;
    }

    public TextureFormat format { get; }

    public int mipmapCount { get; }

    public static Texture2D whiteTexture => white != null ? white : white = Solid("white", Color.white);

    public static Texture2D blackTexture => black != null ? black : black = Solid("black", Color.black);

    private static Texture2D Solid(string name, Color color)
    {
        var t = new Texture2D(4, 4) { name = name };
        System.Array.Fill(t.pixels, color);
        return t;
    }

    public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

    public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);

    public Color[] GetPixels() => (Color[])pixels.Clone();

    public void SetPixels32(Color32[] colors)
    {
        for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
    }

    public Color32[] GetPixels32()
    {
        var c = new Color32[pixels.Length];
        for (int i = 0; i < c.Length; i++) c[i] = pixels[i];
        return c;
    }

    /// RGBA32 bytes, four to a pixel, bottom row first.
    public void SetPixelData(byte[] data, int mipLevel)
    {
        // mipLevel is ignored and only one level is kept, so each call writes the full-size
        // pixels. Unity writes the named mip level.
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
    }

    public Color GetPixelBilinear(float u, float v) => Sample(u, v);

    /// Copies the rectangle of RenderTexture.active to (destX, destY).
    public void ReadPixels(Rect source, int destX, int destY)
    {
        RenderTexture from = RenderTexture.active;
        // With no active render texture, Unity reads from the screen; here nothing is copied.
        if (from == null) return;
        for (int y = 0; y < (int)source.height; y++)
        {
            for (int x = 0; x < (int)source.width; x++)
            {
                pixels[(destY + y) * width + destX + x] = from.At((int)source.x + x, (int)source.y + y);
            }
        }
    }

    /// <summary>
    /// Empty here. Unity uploads the pixels and rebuilds mipmaps, and after makeNoLongerReadable
    /// its pixel reads fail; here the pixels stay readable.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
    }

    /// <summary>
    /// Empty here, so format stays RGBA32. Unity converts the pixels to a compressed format.
    /// </summary>
    public void Compress(bool highQuality)
    {
    }
}

public class RenderTexture : Texture
{
    public static RenderTexture active { get; set; }

    public RenderTextureFormat format { get; private set; }

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
    {
        var rt = new RenderTexture { format = format };
        rt.Size(width, height);
        return rt;
    }

    /// <summary>
    /// Empty here. Unity returns the texture to a pool that later GetTemporary calls reuse, while
    /// here each call makes a new one.
    /// </summary>
    public static void ReleaseTemporary(RenderTexture temp)
    {
    }
}

public sealed class MaterialPropertyBlock
{
}

public static class Graphics
{
    public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

    /// Each pixel of dest takes the source sampled at its uv, scaled then offset.
    public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
    {
        // Unity's Blit leaves dest as RenderTexture.active; here active is unchanged.
        for (int y = 0; y < dest.height; y++)
        {
            for (int x = 0; x < dest.width; x++)
            {
                float u = (x + 0.5f) / dest.width * scale.x + offset.x, v = (y + 0.5f) / dest.height * scale.y + offset.y;
                dest.pixels[y * dest.width + x] = source.Sample(u, v);
            }
        }
    }

    public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
        MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows)
    {
    }

    public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
        MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer)
    {
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }

    public Rect rect { get; private set; }

    /// In pixels from the rect's lower left corner.
    public Vector2 pivot { get; private set; }

    public Vector4 border { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
        SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
        new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), border = border };
}
