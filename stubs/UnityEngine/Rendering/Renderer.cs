// Stands in for Unity's Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer, LODGroup and LOD:
// they keep their materials, meshes and settings; bounds come from the mesh and the transform;
// BakeMesh applies blend shapes and bone skinning to a copy of the shared mesh. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum SkinQuality
{
    Auto,
    Bone1,
    Bone2,
    Bone4 = 4,
}

public class Renderer : Component
{
    private Material[] materialArray = new Material[0];
    private Bounds ownBounds;
    private bool hasOwnBounds;

    public bool enabled { get; set; } = true;

    public bool forceRenderingOff { get; set; }

    public bool receiveShadows { get; set; } = true;

    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    /// Nothing is drawn here, so a renderer counts as seen while it is switched on.
    public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

    public Material sharedMaterial
    {
        get => materialArray.Length > 0 ? materialArray[0] : null;
        set
        {
            if (materialArray.Length == 0) materialArray = new Material[1];
            materialArray[0] = value;
        }
    }

    public Material[] sharedMaterials { get => (Material[])materialArray.Clone(); set => materialArray = (Material[])value.Clone(); }

    /// This renderer's own copy of its first material, made on first use.
    public Material material
    {
        get
        {
            Own(0);
            return sharedMaterial;
        }
        set => sharedMaterial = value;
    }

    public Material[] materials
    {
        get
        {
            for (int i = 0; i < materialArray.Length; i++) Own(i);
            return sharedMaterials;
        }
        set => sharedMaterials = value;
    }

    private void Own(int i)
    {
        Material m = i < materialArray.Length ? materialArray[i] : null;
        if (m == null || m.owner == this) return;
        materialArray[i] = new Material(m) { name = m.name + " (Instance)", owner = this };
    }

    /// The box in the renderer's own space: as set, or the mesh's.
    public Bounds localBounds
    {
        get => hasOwnBounds ? ownBounds : MeshBounds();
        set
        {
            ownBounds = value;
            hasOwnBounds = true;
        }
    }

    internal virtual Bounds MeshBounds() => default;

    internal virtual Transform BoundsSpace => transform;

    /// The world-space box around localBounds' corners.
    public Bounds bounds
    {
        get
        {
            Bounds box = localBounds;
            Matrix4x4 m = BoundsSpace.localToWorldMatrix;
            var world = new Bounds(m.MultiplyPoint3x4(box.center), Vector3.zero);
            Vector3 e = box.extents;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                world.Encapsulate(m.MultiplyPoint3x4(box.center + corner));
            }
            return world;
        }
    }
}

public class MeshRenderer : Renderer
{
    internal override Bounds MeshBounds()
    {
        MeshFilter filter = GetComponent<MeshFilter>();
        return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
    }
}

public sealed class MeshFilter : Component
{
    private Mesh own;

    public Mesh sharedMesh { get; set; }

    /// This filter's own copy of its mesh, made on first use.
    public Mesh mesh
    {
        get
        {
            if (sharedMesh != own || own == null)
            {
                own = sharedMesh != null ? Instantiate(sharedMesh) : new Mesh();
                own.name = (sharedMesh != null ? sharedMesh.name : "") + " Instance";
                sharedMesh = own;
            }
            return own;
        }
        set => sharedMesh = own = value;
    }
}

public class SkinnedMeshRenderer : Renderer
{
    private float[] blendWeights = new float[0];

    public Mesh sharedMesh { get; set; }

    public Transform[] bones { get; set; } = new Transform[0];

    public Transform rootBone { get; set; }

    public SkinQuality quality { get; set; }

    public bool updateWhenOffscreen { get; set; }

    public bool skinnedMotionVectors { get; set; } = true;

    internal override Bounds MeshBounds() => sharedMesh != null ? sharedMesh.bounds : default;

    internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;

    public float GetBlendShapeWeight(int index) => index < blendWeights.Length ? blendWeights[index] : 0f;

    public void SetBlendShapeWeight(int index, float value)
    {
        if (index >= blendWeights.Length) Array.Resize(ref blendWeights, index + 1);
        blendWeights[index] = value;
    }

    /// Fills mesh with the shared mesh as it stands: blend shapes added by their weights (0 to 100),
    /// then each vertex moved by its weighted bones, in this renderer's local space.
    public void BakeMesh(Mesh mesh)
    {
        Mesh from = sharedMesh;
        if (from == null) return;
        var v = (Vector3[])from.verts.Clone();
        Vector3[] n = (Vector3[])from.norms?.Clone();
        for (int s = 0; s < from.shapeFrames.Count; s++)
        {
            Mesh.BlendFrame f = from.shapeFrames[s];
            float w = GetBlendShapeWeight(s) / f.weight;
            for (int i = 0; w != 0f && i < v.Length; i++)
            {
                if (f.dv != null) v[i] += f.dv[i] * w;
                if (n != null && f.dn != null) n[i] += f.dn[i] * w;
            }
        }
        if (bones.Length > 0 && from.weights != null && from.weights.Length == v.Length && from.poses != null)
        {
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            var skin = new Matrix4x4[bones.Length];
            for (int b = 0; b < skin.Length; b++)
            {
                skin[b] = bones[b] != null && b < from.poses.Length ? toLocal * bones[b].localToWorldMatrix * from.poses[b] : Matrix4x4.identity;
            }
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = Skin(skin, from.weights[i], v[i], true);
                if (n != null) n[i] = Skin(skin, from.weights[i], n[i], false).normalized;
            }
        }
        mesh.Clear();
        mesh.verts = v;
        mesh.norms = n;
        mesh.uvs = (Vector2[][])from.uvs.Clone();
        mesh.cols = from.cols;
        mesh.subs = new List<int[]>(from.subs);
        mesh.RecalculateBounds();
    }

    private static Vector3 Skin(Matrix4x4[] m, BoneWeight w, Vector3 p, bool point) =>
        Bone(m, w.boneIndex0, w.weight0, p, point) + Bone(m, w.boneIndex1, w.weight1, p, point)
        + Bone(m, w.boneIndex2, w.weight2, p, point) + Bone(m, w.boneIndex3, w.weight3, p, point);

    private static Vector3 Bone(Matrix4x4[] m, int index, float weight, Vector3 p, bool point) =>
        weight == 0f || index >= m.Length ? Vector3.zero : (point ? m[index].MultiplyPoint3x4(p) : m[index].MultiplyVector(p)) * weight;
}

/// <summary>
/// Unity's LOD also carries a fadeTransitionWidth; this stub keeps only the transition height and
/// the renderers, so those two are all that LODGroup.SetLODs stores and GetLODs gives back.
/// </summary>
public struct LOD
{
    public float screenRelativeTransitionHeight;
    public Renderer[] renderers;

    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
    {
        this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
        this.renderers = renderers;
    }
}

public class LODGroup : Component
{
    // Kept flat (heights, renderer counts, all renderers in order) so that Instantiate re-points the
    // renderers at the copies.
    private float[] heights = new float[0];
    private int[] counts = new int[0];
    private Renderer[] all = new Renderer[0];

    public int lodCount => heights.Length;

    public void SetLODs(LOD[] lods)
    {
        var list = new List<Renderer>();
        heights = new float[lods.Length];
        counts = new int[lods.Length];
        for (int i = 0; i < lods.Length; i++)
        {
            heights[i] = lods[i].screenRelativeTransitionHeight;
            counts[i] = lods[i].renderers?.Length ?? 0;
            if (lods[i].renderers != null) list.AddRange(lods[i].renderers);
        }
        all = list.ToArray();
    }

    public LOD[] GetLODs()
    {
        var lods = new LOD[heights.Length];
        for (int i = 0, at = 0; i < lods.Length; at += counts[i++])
        {
            lods[i] = new LOD(heights[i], new Renderer[counts[i]]);
            Array.Copy(all, at, lods[i].renderers, 0, counts[i]);
        }
        return lods;
    }

    /// Nothing to do: no bounds are kept for the group.
    public void RecalculateBounds()
    {
    }
}
