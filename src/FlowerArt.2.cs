/*
 * Builds small procedural flowers and grass tufts from one set of shared materials and meshes. The
 * first call to Petals creates every material and mesh in one go: five petal colours, stem, flower
 * centre, four grass variants and the petal, stem and centre meshes. Grass and Make call Petals
 * first, so the shared meshes exist before they are used. Each visible piece becomes a child
 * object with shadow casting turned off.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

internal static class FlowerArt
{
    private static Material[] petals;
    private static Material stem;
    private static Material eye;
    private static Material grass;
    private static Mesh petalMesh, stemMesh, eyeMesh;
    private static Mesh[] grassMeshes;

    public static Material[] Petals()
    {
        // Because everything is cached together, the stem, centre and grass fields are valid only
        // after this method has run once.
        if (petals != null) return petals;
        Color[] c = { new Color(0.98f, 0.98f, 0.95f), new Color(1f, 0.85f, 0.25f),
                      new Color(0.72f, 0.5f, 0.95f), new Color(0.45f, 0.62f, 1f), new Color(1f, 0.55f, 0.7f) };
        petals = new Material[c.Length];
        for (int i = 0; i < c.Length; i++) petals[i] = KvasirBarkArt.Lit(c[i]);
        stem = KvasirBarkArt.Lit(new Color(0.25f, 0.5f, 0.18f));
        eye = KvasirBarkArt.Lit(new Color(0.95f, 0.75f, 0.15f));

        var p = new ThroneArt.MeshData();
        // Six petals spaced 60 degrees apart, each tilted slightly upwards from the flower's
        // centre.
        for (int i = 0; i < 6; i++)
        {
            float a = i * 60f * Mathf.Deg2Rad;
            p.Leaf(0, Vector3.zero, new Vector3(Mathf.Cos(a), 0.25f, Mathf.Sin(a)).normalized,
                Vector3.up, 0.07f, 0.38f, 0.25f, 4);
        }
        petalMesh = ToMesh(p);

        var s = new ThroneArt.MeshData();
        // The stem tube ends at (0, 0.24, 0.01), which is where Make places the petal mesh so the
        // flower head sits on the tip.
        s.Tube(0, new[] { Vector3.zero, new Vector3(0.01f, 0.12f, 0f), new Vector3(0f, 0.24f, 0.01f) },
            new[] { 0.008f, 0.007f, 0.006f }, 5, 1, 1, 0, 0, false);
        s.Leaf(0, new Vector3(0f, 0.06f, 0f), new Vector3(0.8f, 0.5f, 0f).normalized,
            Vector3.up, 0.07f, 0.38f, 0.25f, 4);
        stemMesh = ToMesh(s);

        grass = KvasirBarkArt.Lit(new Color(0.32f, 0.55f, 0.2f));
        grassMeshes = new Mesh[4];
        for (int v = 0; v < grassMeshes.Length; v++)
        {
            var g = new ThroneArt.MeshData();
            // Variant v has 7 + 2v blades and is 0.22 + 0.04v tall, each with a fixed seed, so
            // variants 0..3 range from 7 to 13 blades.
            ThroneArt.GrassTuft(g, 0, Vector3.zero, 7 + v * 2, 0.22f + v * 0.04f, 900 + v * 17);
            grassMeshes[v] = ToMesh(g);
        }

        var e = new ThroneArt.MeshData();
        e.Lump(0, Vector3.zero, new Vector3(0.022f, 0.015f, 0.022f), 0f, 0, 4, 6);
        eyeMesh = ToMesh(e);
        return petals;
    }

    private static Mesh ToMesh(ThroneArt.MeshData d)
    {
        ThroneArt.Sanitize(d);
        var m = new Mesh();
        m.SetVertices(d.Vertices);
        m.SetUVs(0, d.Uvs);
        m.SetTriangles(d.Triangles[0], 0);
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    // Tuft only.
    public static GameObject Grass(int variant)
    {
        Petals();
        var go = new GameObject("throne_grass");
        // The variant index wraps modulo 4 in both this method and Make.
        Part(go.transform, grassMeshes[variant % grassMeshes.Length], grass, Vector3.zero);
        return go;
    }

    public static GameObject Make(Material petal, int variant = 0)
    {
        Petals();
        var go = new GameObject("throne_flower");
        // A negative variant gives a flower without its base tuft.
        if (variant >= 0)
            Part(go.transform, grassMeshes[variant % grassMeshes.Length], grass, Vector3.zero);
        Part(go.transform, stemMesh, stem, Vector3.zero);
        Part(go.transform, petalMesh, petal, new Vector3(0f, 0.24f, 0.01f));
        Part(go.transform, eyeMesh, eye, new Vector3(0f, 0.25f, 0.01f));
        return go;
    }

    private static void Part(Transform parent, Mesh mesh, Material material, Vector3 at)
    {
        var p = new GameObject("part");
        p.transform.SetParent(parent, false);
        p.transform.localPosition = at;
        p.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = p.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }
}
