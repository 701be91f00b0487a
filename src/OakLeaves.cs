/*
 * Draws borrowed leaves around the throne. OakLeaves searches the game's tree prefabs once for a
 * leaf-crown mesh and material and caches them in static fields for every instance. It rescales
 * that crown into a unit-sized box, then draws one copy per leaf mass: Grow rebuilds the per-copy
 * matrices and Draw must be called every frame to render them. The grass around the throne is
 * VanillaGrass, in ThroneArt.Forest.cs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LoreAccurateDemigods
{
  /// <summary>
  /// Make returns null when there is no anchor, no leaf crown was found, or ThroneArt lists no leaf
  /// masses, so callers must handle a missing instance.
  /// </summary>
  internal class OakLeaves
  {
    private static Mesh mesh;
    private static Material material;
    private static int submesh;
    private static int layer;
    /// <summary>
    /// Maps the found submesh from its own space into a box centred on the origin, about one unit
    /// wide and at most 0.8 units tall, so leaf-mass sizes act as metres.
    /// </summary>
    private static Matrix4x4 normalize;
    /// <summary>
    /// Set on the first search, so a failed search is never repeated and every later Make returns
    /// null at once.
    /// </summary>
    private static bool searched;
    private readonly Transform anchor;
    private readonly List<Vector3> spots = new List<Vector3>();
    private readonly List<Quaternion> turns = new List<Quaternion>();
    private readonly List<Vector3> sizes = new List<Vector3>();
    private Matrix4x4[] matrices;
    /// <summary>
    /// Starts below any real growth value, so the first Grow call always fills the matrices.
    /// </summary>
    private float shown = -1f;
    private const float ShadowRange = 30f;

    public static OakLeaves Make(Transform anchor)
    {
      if ((object)anchor == null || !Find())
      {
        return null;
      }

      OakLeaves nest = new OakLeaves(anchor);
      return nest.spots.Count > 0 ? nest : null;
    }

    private OakLeaves(Transform anchor)
    {
      this.anchor = anchor;
      // The three lists stay index-aligned: entry i of spots, turns and sizes describes the same
      // leaf mass.
      foreach (ThroneArt.LeafMass part in ThroneArt.LeafMasses())
      {
        spots.Add(part.At);
        turns.Add(Quaternion.Euler(part.Euler));
        sizes.Add(part.Size);
      }
      matrices = new Matrix4x4[spots.Count];
    }

    private static bool Find()
    {
      if (searched)
      {
        return mesh != null;
      }

      searched = true;
      // Prefabs are tried in order, and the first material whose name, shader or texture name
      // mentions leaves wins.
      foreach (string alternative in new[] { "Beech1", "Beech_small1", "Beech_small2", "Oak1" })
      {
        GameObject tree = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(alternative) : null;
        if ((object)tree == null)
        {
          continue;
        }
        LODGroup lod = tree.GetComponentInChildren<LODGroup>(true);
        // Only renderers of the first LOD level are searched when the tree has a LOD group;
        // otherwise every mesh renderer is searched.
        Renderer[] parts = lod != null && lod.lodCount > 0 ? lod.GetLODs()[0].renderers : tree.GetComponentsInChildren<MeshRenderer>(true);
        // Collects every material looked at on this tree, so the log can list them if no leaf part
        // is found.
        List<string> seen = new List<string>();
        foreach (Renderer part in parts)
        {
          MeshFilter filter = (object)part != null ? part.GetComponent<MeshFilter>() : null;
          if ((object)filter == null || (object)filter.sharedMesh == null)
          {
            continue;
          }

          Material[] materials = part.sharedMaterials;
          for (int i = 0; i < materials.Length && i < filter.sharedMesh.subMeshCount; i++)
          {
            Material candidate = materials[i];
            if ((object)candidate == null)
            {
              continue;
            }
            string named = (candidate.name + " " + (candidate.shader != null ? candidate.shader.name : "") + " " +
              (candidate.mainTexture != null ? candidate.mainTexture.name : "")).ToLowerInvariant();
            seen.Add(part.name + "#" + i + ": " + candidate.name + " (" + (candidate.shader != null ? candidate.shader.name : "?") + ")");
            if (!(named.Contains("leaf") || named.Contains("leaves") || named.Contains("foliage") || named.Contains("crown")))
            {
              continue;
            }

            mesh = filter.sharedMesh;
            material = candidate;
            submesh = i;
            // The mesh's own layer.
            layer = part.gameObject.layer;
            // Takes the renderer's transform relative to the tree root, so nested parts keep their
            // offset within the prefab.
            Matrix4x4 localToPrefab = tree.transform.worldToLocalMatrix * part.transform.localToWorldMatrix;
            Bounds native = mesh.subMeshCount > 1 ? mesh.GetSubMesh(i).bounds : mesh.bounds;
            Bounds box = new Bounds(localToPrefab.MultiplyPoint3x4(native.center), Vector3.zero);
            // Each of the eight corners comes from three bits of the loop counter choosing minus
            // or plus extents, and the box grows to enclose all of them after the transform.
            for (int corner = 0; corner < 8; corner++)
            {
              Vector3 deltas = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
              box.Encapsulate(localToPrefab.MultiplyPoint3x4(native.center + Vector3.Scale(native.extents, deltas)));
            }
            // Example: a crown 6 m wide and 10 m tall gives spread 6 and press min(1, 4.8 / 10) =
            // 0.48, so its height becomes 10 × 0.48 / 6 = 0.8 units; a squat 3 m tall crown keeps
            // press 1 and stays 0.5 units tall.
            float spread = Mathf.Max(0.1f, Mathf.Max(box.size.x, box.size.z));
            float press = Mathf.Min(1f, 0.8f * spread / Mathf.Max(0.1f, box.size.y));
            normalize = Matrix4x4.Scale(new Vector3(1f / spread, press / spread, 1f / spread)) *
              Matrix4x4.Translate(-box.center) * localToPrefab;
            Plugin.Log("Forest throne leaves: " + alternative + " / " + part.name + " #" + i + " " + candidate.name +
              " (" + candidate.shader.name + "), " + box.size.ToString("0.0") + " m, pressed to " +
              press.ToString("0.00") + ", instanced " + candidate.enableInstancing);
            return true;
          }
        }
        Plugin.Log("Forest throne leaves: no leaf part on " + alternative + ": " + string.Join("; ", seen));
      }

      return false;
    }

    /// <summary>
    /// Grow scales every leaf mass by the same factor, where 1 is full size; calls that change it
    /// by less than 0.002 are ignored.
    /// </summary>
    public void Grow(float grow)
    {
      if (Mathf.Abs(grow - shown) < 0.002f)
      {
        return;
      }
      shown = grow;
      // Takes the anchor's current pose, so moving the anchor after this call has no effect until
      // Grow is called with a new value.
      Matrix4x4 anchorToWorld = anchor.localToWorldMatrix;
      for (int i = 0; i < spots.Count; i++)
      {
        // Order of multiplication: normalise the crown, place it as the leaf mass inside the
        // anchor, then move it into the world; the floor on scale keeps the matrix invertible at
        // zero growth.
        matrices[i] = anchorToWorld * Matrix4x4.TRS(spots[i], turns[i], sizes[i] * Mathf.Max(0.0001f, grow)) * normalize;
      }
    }

    public void Draw()
    {
      if (shown <= 0.001f || (object)anchor == null)
      {
        return;
      }
      Transform view = GameCamera.instance != null ? GameCamera.instance.transform : null;
      // Shadows are cast only while the camera is within 30 m of the anchor (900 is that distance
      // squared), or when there is no game camera.
      ShadowCastingMode shadow = view == null || (view.position - anchor.position).sqrMagnitude < 900f
        ? ShadowCastingMode.On : ShadowCastingMode.Off;
      // Instanced drawing needs a material with instancing enabled; otherwise each copy is drawn
      // with its own call.
      if (material.enableInstancing)
      {
        Graphics.DrawMeshInstanced(mesh, submesh, material, matrices, matrices.Length, null,
          shadow, true, layer);
        return;
      }
      for (int i = 0; i < matrices.Length; i++)
      {
        Graphics.DrawMesh(mesh, matrices[i], material, layer, null, submesh, null, shadow, true);
      }
    }
  }
}
