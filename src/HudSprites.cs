/*
 * turns every ability picture into a sprite, preferring one shared texture sheet per style and
 * drawing loose sprites until that sheet exists. Prepare collects keyed drawing jobs and runs them
 * on a pool thread, which packs them into a sheet, converts it to bytes and queues the result.
 * Pump, called on the main thread, takes one finished sheet at a time, uploads it and files its
 * sprites under the same keys. Every public getter goes through Find, which reads the sheet of the
 * Active style and otherwise draws and caches a loose sprite under that key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using static LoreAccurateDemigods.HudPaint;

namespace LoreAccurateDemigods;

// the ability pictures as one gpu texture per style instead of a few hundred loose ones. every
// glyph, frame, glow and panel is drawn once on a background thread, packed into a single sheet,
// and each sprite is a rect over that shared texture. until a style's sheet is uploaded, each
// picture is drawn on demand as its own loose sprite.
internal static class HudSprites
{
    /// <summary>
    /// sheets by style; written only by Pump, so a style is present once its sheet is uploaded or
    /// has failed.
    /// </summary>
    static readonly Dictionary<int, Atlas> atlases = new Dictionary<int, Atlas>();
    /// <summary>
    /// styles already handed to Prepare, so each style is drawn at most once even before its sheet
    /// arrives.
    /// </summary>
    static readonly HashSet<int> started = new HashSet<int>();
    /// <summary>
    /// loose sprites by key; they are kept after a sheet arrives, but Find stops reaching them for
    /// keys the sheet holds.
    /// </summary>
    static readonly Dictionary<string, Sprite> loose = new Dictionary<string, Sprite>();
    /// <summary>
    /// the only thing the pool thread touches that the main thread also reads, hence the concurrent
    /// queue.
    /// </summary>
    static readonly ConcurrentQueue<Done> done = new ConcurrentQueue<Done>();

    /// <summary>
    /// lookups read only the sheet filed under this style; if none is filed, every picture comes
    /// from the loose path.
    /// </summary>
    public static int Active = -1;

    /// <summary>
    /// glyphs that also get a style-free copy, filed with style -1 in the key.
    /// </summary>
    static readonly G[] Plain = new G[] { G.MouseL, G.MouseR, G.MouseM, G.Shield, G.Hold, G.Jump,
        G.Jump2, G.Crouch, G.Run, G.Move, G.NoShield, G.Drop, G.Wave, G.Cloud, G.Cane, G.Thor,
        G.SkyBeam, G.Fists, G.Bow, G.Knife, G.Dagger, G.FrostArms, G.FrostSphere, G.BreakSpheres,
        G.Snowflake, G.Eye, G.Serpent, G.Ghost, G.Hive };

    static readonly G[] MoteGlyphs = new G[] { G.MoteBubble, G.MoteLeaf, G.Fehu, G.Kvasir, G.Snowflake };

    static readonly Vector4 PanelBorder = new Vector4(14, 14, 14, 14);

    // ---------- preparing a style ----------

    // starts drawing the sheet for a style the first time it is asked for; later calls for the
    // same style do nothing.
    public static void Prepare(int style)
    {
        if (!started.Add(style)) return;
        // the keys here must match the ones the getters below pass to Find, or a picture is drawn
        // loose even after the sheet is uploaded.
        var jobs = new List<KeyValuePair<string, Func<Bitmap>>>();
        for (int s = 0; s < 3; s++)
        {
            // the for loop shares one variable across iterations, so without this copy each lambda
            // would see its final value of 3.
            int shape = s;
            jobs.Add(Pair(FrameKey(shape, style), () => HudWood.Frame(shape, style, 176, false, false)));
            jobs.Add(Pair(BackKey(shape, style), () => HudWood.Interior(shape, style, 128, false)));
        }
        jobs.Add(Pair("medframe:" + style, () => HudWood.Frame(0, style, 288, true, false)));
        jobs.Add(Pair("medback:" + style, () => HudWood.Interior(0, style, 256, true)));
        jobs.Add(Pair("uframe:" + style, () => HudWood.Frame(0, style, 176, false, true)));
        foreach (G g in (G[])Enum.GetValues(typeof(G)))
        {
            // only glyphs below 65 get a copy in each style.
            if ((int)g >= 65) continue;
            G gg = g;
            jobs.Add(Pair(GlyphKey(gg, style), () => RenderGlyph(gg, 96, 0.035f, style)));
        }
        foreach (G g in Plain)
        {
            G gg = g;
            jobs.Add(Pair(GlyphKey(gg, -1), () => RenderGlyph(gg, 96, 0.035f, -1)));
        }
        foreach (G g in MoteGlyphs)
        {
            G gg = g;
            jobs.Add(Pair("mote:" + (int)gg, () => HudPaint.Mote(gg, 48)));
        }
        for (int v = 0; v < 4; v++)
        {
            int vv = v;
            jobs.Add(Pair("bolt:" + vv, () => HudPaint.BoltArc(128, vv, 0.42f)));
        }
        jobs.Add(Pair("runes", () => HudPaint.RuneRing(192)));
        jobs.Add(Pair("disc", () => HudPaint.Disc(64)));
        jobs.Add(Pair("glow", () => HudPaint.Glow(128)));
        jobs.Add(Pair("thick", () => HudPaint.Ring(160, 0.43f, 0.5f)));
        jobs.Add(Pair("panel", () => HudPaint.Panel(48, 10)));
        jobs.Add(Pair("panelEdge", () => HudPaint.PanelEdge(48, 10, 2.2f)));
        // the jobs list is built completely before this point and is only read by the worker.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            var drawn = new List<KeyValuePair<string, Bitmap>>();
            foreach (var job in jobs)
            {
                // each drawing is caught on its own, so a failed one only leaves its key out of
                // the sheet, and Find then draws it loose.
                try { drawn.Add(new KeyValuePair<string, Bitmap>(job.Key, job.Value())); }
                catch (Exception e) { Plugin.Log("Ability HUD picture " + job.Key + ": " + e.Message); }
            }
            Sheet sheet = HudPaint.Pack(drawn, 2048, 8);
            float[] px = sheet.Image.Px;
            var bytes = new byte[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                // rounds by adding a half before truncating, and clamps first so out-of-range
                // floats cannot wrap; for example 0.5 gives 127.5, then 128.
                float v = px[i] * 255f;
                bytes[i] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v + 0.5f);
            }
            done.Enqueue(new Done { Style = style, Width = sheet.Image.W, Height = sheet.Image.H, Bytes = bytes, Rects = sheet.Rects });
        });
    }

    public static bool Ready(int style) { return atlases.ContainsKey(style); }

    /// <summary>
    /// handles at most one finished sheet per call, so several styles finishing together are
    /// uploaded over several calls.
    /// </summary>
    public static void Pump()
    {
        Done d;
        if (!done.TryDequeue(out d)) return;
        try { atlases[d.Style] = Upload(d); }
        catch (Exception e)
        {
            Plugin.Log("Ability HUD sheet: " + e.Message);
            // an empty atlas still makes Ready true, so the style is not waited on forever and
            // Find falls through to the loose sprites.
            atlases[d.Style] = new Atlas();         // empty, so lookups fall back to loose sprites
        }
    }

    static Atlas Upload(Done d)
    {
        var texture = new Texture2D(d.Width, d.Height, TextureFormat.RGBA32, true)
        {
            name = "lad_hud_sheet", filterMode = FilterMode.Trilinear,
            wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        // the bytes are taken straight as RGBA32 in row order, so the sheet's pixel layout must
        // already be four channels per pixel.
        texture.SetPixelData(d.Bytes, 0);
        // builds mipmaps and drops the CPU copy, which makes the texture no longer readable from
        // script.
        texture.Apply(true, true);
        var atlas = new Atlas();
        foreach (var entry in d.Rects)
        {
            int[] r = entry.Value;
            // only the two panels get the 14-pixel nine-slice border, matching the sliced flag
            // their getters pass to Find.
            bool sliced = entry.Key == "panel" || entry.Key == "panelEdge";
            // each rect is read as x, y, width, height in sheet pixels.
            var sprite = Sprite.Create(texture, new Rect(r[0], r[1], r[2], r[3]), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                sliced ? PanelBorder : Vector4.zero);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            atlas.Sprites[entry.Key] = sprite;
        }
        // copies the four bolt sprites into a fixed array so BoltArc can index them without
        // building a key string; a missing one stays null.
        for (int v = 0; v < 4; v++) atlas.Sprites.TryGetValue("bolt:" + v, out atlas.Bolts[v]);
        return atlas;
    }

    static KeyValuePair<string, Func<Bitmap>> Pair(string key, Func<Bitmap> draw)
    {
        return new KeyValuePair<string, Func<Bitmap>>(key, draw);
    }

    static string FrameKey(int shape, int style) { return "frame:" + shape + ":" + style; }
    static string BackKey(int shape, int style) { return "back:" + shape + ":" + style; }
    static string GlyphKey(G g, int style) { return "g:" + (int)g + ":" + style; }

    // ---------- the shared prototypes, served from the sheet ----------

    public static Sprite Disc { get { return Find("disc", () => HudPaint.Disc(64), false); } }
    public static Sprite ThickRing
    {
        get
        {
            return Find("thick", () => HudPaint.Ring(160, 0.43f, 0.5f), false);
        }
    }
    public static Sprite Glow { get { return Find("glow", () => HudPaint.Glow(128), false); } }
    public static Sprite Panel { get { return Find("panel", () => HudPaint.Panel(48, 10), true); } }
    public static Sprite PanelEdge { get { return Find("panelEdge", () => HudPaint.PanelEdge(48, 10, 2.2f), true); } }
    public static Sprite RuneRing { get { return Find("runes", () => HudPaint.RuneRing(192), false); } }
    public static Sprite Glyph(G g, int style) { return Find(GlyphKey(g, style), () => RenderGlyph(g, 96, 0.035f, style), false); }
    public static Sprite Mote(G g) { return Find("mote:" + (int)g, () => HudPaint.Mote(g, 48), false); }

    public static Sprite SlotFrame(int shape, int style) { return Find(FrameKey(shape, style), () => HudWood.Frame(shape, style, 176, false, false), false); }
    public static Sprite SlotBack(int shape, int style) { return Find(BackKey(shape, style), () => HudWood.Interior(shape, style, 128, false), false); }
    public static Sprite GildedFrame(int style) { return Find("uframe:" + style, () => HudWood.Frame(0, style, 176, false, true), false); }
    public static Sprite MedallionFrame(int style) { return Find("medframe:" + style, () => HudWood.Frame(0, style, 288, true, false), false); }
    public static Sprite MedallionBack(int style) { return Find("medback:" + style, () => HudWood.Interior(0, style, 256, true), false); }

    // the lightning is one drawing in four looks; once the sheet is there it comes from it, and
    // before that the loose copy serves
    public static Sprite BoltArc(int variant)
    {
        // folds any int into 0 to 3, so 5 becomes 1 and -1 becomes 3.
        variant &= 3;
        Atlas atlas;
        if (atlases.TryGetValue(Active, out atlas) && atlas.Bolts[variant] != null) return atlas.Bolts[variant];
        return Find("bolt:" + variant, () => HudPaint.BoltArc(128, variant, 0.42f), false);
    }

    // ---------- the lookup, and the loose fallback that keeps its place ----------

    static Sprite Find(string key, Func<Bitmap> draw, bool sliced)
    {
        Atlas atlas;
        Sprite sprite;
        // the sheet always wins over a loose sprite with the same key.
        if (atlases.TryGetValue(Active, out atlas) && atlas.Sprites.TryGetValue(key, out sprite)) return sprite;
        // Unity's null check also catches a sprite whose object has been destroyed, which is then
        // drawn again.
        if (!loose.TryGetValue(key, out sprite) || sprite == null)
        {
            // sliced panels are made without mipmaps, so they are filtered bilinear instead of
            // trilinear.
            sprite = Make(draw(), sliced ? PanelBorder : Vector4.zero, !sliced);
            loose[key] = sprite;
        }
        return sprite;
    }

    static Sprite Make(Bitmap bmp, Vector4 border, bool mips = true)
    {
        var texture = new Texture2D(bmp.W, bmp.H, TextureFormat.RGBA32, mips)
        {
            name = "lad_hud", filterMode = mips ? FilterMode.Trilinear : FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        var pixels = new Color32[bmp.W * bmp.H];
        // the bitmap holds four floats per pixel in RGBA order, each mapped through Byte.
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(Byte(bmp.Px[i * 4]), Byte(bmp.Px[i * 4 + 1]), Byte(bmp.Px[i * 4 + 2]), Byte(bmp.Px[i * 4 + 3]));
        texture.SetPixels32(pixels);
        texture.Apply(mips, true);
        var sprite = Sprite.Create(texture, new Rect(0, 0, bmp.W, bmp.H), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }

    /// <summary>
    /// scales to 0 to 255 and clamps, so for example 0.2 becomes 51 and 1.3 becomes 255.
    /// </summary>
    static byte Byte(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255); }

    sealed class Atlas
    {
        public readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        public readonly Sprite[] Bolts = new Sprite[4];
    }

    sealed class Done
    {
        public int Style;
        public int Width, Height;
        public byte[] Bytes;
        public Dictionary<string, int[]> Rects;
    }
}
