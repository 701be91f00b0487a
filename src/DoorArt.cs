/*
 * Builds two shiny lit materials, gold trim and door panels, from tiles of procedurally generated
 * texture, and caches each one on first request. Both follow the same texture, shine and emission
 * steps and differ only in the tile used and the warmth of their glow. ToMesh turns the shared
 * mesh data into a Unity mesh from its first submesh only.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

// Gold and door materials.

internal static class DoorArt
{
    private static Material gold, doors;

    public static Material Gold()
    {
        if (gold == null)
        {
            var tex = MjolnirModel.Make(ThroneArt.Pixels(1, 0), ThroneArt.SizeFor(1), ThroneArt.SizeFor(1), TextureWrapMode.Repeat);
            gold = MjolnirModel.Shine(KvasirBarkArt.Lit(Color.white, tex), 0.85f, 0.7f);
            Glow(gold, new Color(0.35f, 0.25f, 0.08f));
        }
        return gold;
    }

    public static Material Doors()
    {
        if (doors == null)
        {
            var tex = MjolnirModel.Make(ThroneArt.Pixels(1, 1), ThroneArt.SizeFor(1), ThroneArt.SizeFor(1), TextureWrapMode.Repeat);
            doors = MjolnirModel.Shine(KvasirBarkArt.Lit(Color.white, tex), 0.85f, 0.7f);
            Glow(doors, new Color(0.3f, 0.2f, 0.06f));
        }
        return doors;
    }

    private static void Glow(Material m, Color c)
    {
        // Shaders without an emission colour property are left unlit rather than given a keyword
        // they would ignore.
        if (!m.HasProperty("_EmissionColor")) return;
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", c);
    }

    public static Mesh ToMesh(ThroneArt.MeshData d)
    {
        // Only submesh 0 of the triangle lists is used, and normals are recalculated from the
        // geometry.
        ThroneArt.Sanitize(d);
        var m = new Mesh();
        m.SetVertices(d.Vertices);
        m.SetUVs(0, d.Uvs);
        m.SetTriangles(d.Triangles[0], 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}
