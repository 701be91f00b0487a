/*
 * Builds the meshes and materials for the small throne flowers and grass tufts once, then
 * assembles flower and grass objects from them. Petals does the lazy setup for everything, which
 * is why Grass and Make call it before touching the cached meshes. Each object is a plain parent
 * whose child parts each carry one mesh and one material, with shadows off.
 */
using UnityEngine;

namespace LoreAccurateDemigods
{
  internal static class FlowerArt
  {
    private static Material[] petals;
    private static Material stem;
    private static Material eye;
    private static Material grass;
    private static Mesh petalMesh;
    private static Mesh stemMesh;
    private static Mesh eyeMesh;
    private static Mesh[] grassMeshes;

    /// <summary>
    /// Five petal colours; the array is also the list of materials a caller picks from when passing
    /// a petal to Make.
    /// </summary>
    public static Material[] Petals()
    {
      if (petals == null)
      {
        Color[] colors = { new Color(0.98f, 0.98f, 0.95f), new Color(1f, 0.85f, 0.25f), new Color(0.72f, 0.5f, 0.95f), new Color(0.45f, 0.62f, 1f), new Color(1f, 0.55f, 0.7f) };
        petals = new Material[colors.Length];
        for (int i = 0; i < colors.Length; i++)
        {
          petals[i] = KvasirBarkArt.Lit(colors[i]);
        }
        stem = KvasirBarkArt.Lit(new Color(0.25f, 0.5f, 0.18f));
        eye = KvasirBarkArt.Lit(new Color(0.95f, 0.75f, 0.15f));

        ThroneArt.MeshData petalData = new ThroneArt.MeshData();
        // Six petals spaced 60° apart, each tilted slightly upward by the 0.25 y component before
        // being normalised.
        for (int i = 0; i < 6; i++)
        {
          float angle = i * 60f * Mathf.Deg2Rad;
          Vector3 dir = new Vector3(Mathf.Cos(angle), 0.25f, Mathf.Sin(angle)).normalized;
          petalData.Leaf(0, Vector3.zero, dir, Vector3.up, 0.07f, 0.38f, 0.25f, 4);
        }
        petalMesh = ToMesh(petalData);

        ThroneArt.MeshData stemData = new ThroneArt.MeshData();
        // The stem rises to 0.24, which is where Make places the petal ring; the eye sits 0.01
        // higher, on top of it.
        stemData.Tube(0, new[] { Vector3.zero, new Vector3(0.01f, 0.12f, 0f), new Vector3(0f, 0.24f, 0.01f) }, new[] { 0.008f, 0.007f, 0.006f }, 5);
        stemData.Leaf(0, new Vector3(0f, 0.06f, 0f), new Vector3(0.8f, 0.5f, 0f).normalized, Vector3.up, 0.07f, 0.38f, 0.25f, 4);
        stemMesh = ToMesh(stemData);

        grass = KvasirBarkArt.Lit(new Color(0.32f, 0.55f, 0.2f));
        grassMeshes = new Mesh[4];
        // Four grass variants, each built with different tuft parameters so neighbouring tufts
        // don't repeat.
        for (int v = 0; v < grassMeshes.Length; v++)
        {
          ThroneArt.MeshData data = new ThroneArt.MeshData();
          ThroneArt.GrassTuft(data, 0, Vector3.zero, 7 + v * 2, 0.22f + v * 0.04f, 900 + v * 17);
          grassMeshes[v] = ToMesh(data);
        }

        ThroneArt.MeshData eyeData = new ThroneArt.MeshData();
        eyeData.Lump(0, Vector3.zero, new Vector3(0.022f, 0.015f, 0.022f), 0f, 0, 4, 6);
        eyeMesh = ToMesh(eyeData);
      }
      return petals;
    }

    /// <summary>
    /// Only the triangles of submesh 0 are used, and normals are recalculated from the geometry.
    /// </summary>
    private static Mesh ToMesh(ThroneArt.MeshData d)
    {
      ThroneArt.Sanitize(d);
      Mesh mesh = new Mesh();
      mesh.SetVertices(d.Vertices);
      mesh.SetUVs(0, d.Uvs);
      mesh.SetTriangles(d.Triangles[0], 0);
      mesh.RecalculateNormals();
      mesh.RecalculateBounds();
      return mesh;
    }

    /// <summary>
    /// Variants wrap, so 5 picks the same tuft as 1.
    /// </summary>
    public static GameObject Grass(int variant)
    {
      Petals();
      GameObject go = new GameObject("throne_grass");
      Part(go.transform, grassMeshes[variant % grassMeshes.Length], grass, Vector3.zero); return go;
    }
    // A negative variant adds no grass.
    public static GameObject Make(Material petal, int variant = 0)
    {
      Petals();
      GameObject go = new GameObject("throne_flower");
      if (variant >= 0)
      {
        Part(go.transform, grassMeshes[variant % grassMeshes.Length], grass, Vector3.zero);
      }
      Part(go.transform, stemMesh, stem, Vector3.zero);
      Part(go.transform, petalMesh, petal, new Vector3(0f, 0.24f, 0.01f));
      Part(go.transform, eyeMesh, eye, new Vector3(0f, 0.25f, 0.01f));
      return go;
    }

    private static void Part(Transform parent, Mesh mesh, Material material, Vector3 at)
    {
      GameObject go = new GameObject("part");
      go.transform.SetParent(parent, false);
      go.transform.localPosition = at;
      go.AddComponent<MeshFilter>().sharedMesh = mesh;
      Renderer r = go.AddComponent<MeshRenderer>();
      r.sharedMaterial = material;
      r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }
  }
}
