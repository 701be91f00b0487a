// Stands in for Unity's Mesh, CombineInstance and BoneWeight: a mesh keeps its vertices, normals,
// tangents, uvs, colours, triangles per submesh, bone weights, bind poses and blend shapes, and does
// the plain sums on them (bounds, area-weighted normals, tangents, combining). Arrays handed out or
// taken in are copies, as in Unity.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Mesh : Object
{
    // Stored arrays are never changed in place, so copies of a mesh may share them.
    internal Vector3[] verts = new Vector3[0];
    internal Vector3[] norms;
    internal Vector4[] tans;
    internal Vector2[][] uvs = new Vector2[8][];
    internal Color[] cols;
    internal List<int[]> subs = new List<int[]> { new int[0] };
    internal BoneWeight[] weights;
    internal Matrix4x4[] poses;
    // One frame per blend shape: the last one added under its name.
    internal List<string> shapeNames = new List<string>();
    internal List<BlendFrame> shapeFrames = new List<BlendFrame>();

    internal sealed class BlendFrame
    {
        internal float weight;
        internal Vector3[] dv, dn;
    }

    public IndexFormat indexFormat { get; set; }

    public Bounds bounds { get; set; }

    /// <summary>
    /// Always true in this stub. In Unity it is false for a mesh imported without read/write or
    /// uploaded with markNoLongerReadable, and that mesh's data can't then be read.
    /// </summary>
    public bool isReadable => true;

    public int vertexCount => verts.Length;

    public int blendShapeCount => shapeNames.Count;

    /// <summary>
    /// Any vertex count is accepted here. In Unity, a mesh whose indexFormat is UInt16 refuses more
    /// than 65535 vertices with an error.
    /// </summary>
    public Vector3[] vertices { get => Out(verts); set => verts = In(value) ?? new Vector3[0]; }

    public Vector3[] normals { get => Out(norms); set => norms = In(value); }

    public Vector4[] tangents { get => Out(tans); set => tans = In(value); }

    public Vector2[] uv { get => Out(uvs[0]); set => uvs[0] = In(value); }

    public Color[] colors { get => Out(cols); set => cols = In(value); }

    public Color32[] colors32
    {
        get
        {
            var c = new Color32[cols?.Length ?? 0];
            for (int i = 0; i < c.Length; i++) c[i] = cols[i];
            return c;
        }
        set
        {
            cols = value == null ? null : new Color[value.Length];
            for (int i = 0; value != null && i < value.Length; i++) cols[i] = value[i];
        }
    }

    public BoneWeight[] boneWeights { get => Out(weights); set => weights = In(value); }

    public Matrix4x4[] bindposes { get => Out(poses); set => poses = In(value); }

    public int subMeshCount
    {
        get => subs.Count;
        set
        {
            while (subs.Count < value) subs.Add(new int[0]);
            if (subs.Count > value) subs.RemoveRange(value, subs.Count - value);
        }
    }

    /// All submeshes' triangles in a row; setting them makes one submesh.
    public int[] triangles
    {
        get
        {
            var all = new List<int>();
            foreach (int[] t in subs) all.AddRange(t);
            return all.ToArray();
        }
        set
        {
            // Indices are not checked here. Unity rejects, with an error, a list whose length is
            // not a multiple of three or whose indices reach past vertexCount.
            subs = new List<int[]> { In(value) ?? new int[0] };
            RecalculateBounds();
        }
    }

    private static T[] Out<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

    private static T[] In<T>(T[] a) => a == null ? null : (T[])a.Clone();

    public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();

    public void GetVertices(List<Vector3> vertices)
    {
        vertices.Clear();
        vertices.AddRange(verts);
    }

    public void GetNormals(List<Vector3> normals)
    {
        normals.Clear();
        if (norms != null) normals.AddRange(norms);
    }

    public void SetUVs(int channel, List<Vector2> uvs) => this.uvs[channel] = uvs.ToArray();

    public void SetColors(List<Color> inColors) => cols = inColors.ToArray();

    public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();

    public void SetTriangles(List<int> triangles, int submesh)
    {
        subs[submesh] = triangles.ToArray();
        RecalculateBounds();
    }

    public void GetTriangles(List<int> triangles, int submesh)
    {
        triangles.Clear();
        triangles.AddRange(subs[submesh]);
    }

    public SubMeshDescriptor GetSubMesh(int index) => new SubMeshDescriptor { bounds = Box(subs[index]) };

    public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
    {
        // Tangent deltas are dropped here, and a frame under an existing name replaces the old
        // one. Unity keeps tangent deltas and appends frames, each with a greater weight.
        var frame = new BlendFrame { weight = frameWeight, dv = In(deltaVertices), dn = In(deltaNormals) };
        int at = shapeNames.IndexOf(shapeName);
        if (at >= 0)
        {
            shapeFrames[at] = frame;
            return;
        }
        shapeNames.Add(shapeName);
        shapeFrames.Add(frame);
    }

    /// Drops all vertex data, triangles and blend shapes; the bind poses stay.
    public void Clear()
    {
        verts = new Vector3[0];
        norms = null;
        tans = null;
        uvs = new Vector2[8][];
        cols = null;
        weights = null;
        subs = new List<int[]> { new int[0] };
        shapeNames = new List<string>();
        shapeFrames = new List<BlendFrame>();
        bounds = default;
    }

    public void MarkDynamic()
    {
    }

    public void RecalculateBounds() => bounds = Box(null);

    // The box around the given vertices, or around all of them.
    private Bounds Box(int[] only)
    {
        int n = only?.Length ?? verts.Length;
        Vector3 lo = default, hi = default;
        for (int i = 0; i < n; i++)
        {
            Vector3 p = verts[only != null ? only[i] : i];
            lo = i == 0 ? p : Vector3.Min(lo, p);
            hi = i == 0 ? p : Vector3.Max(hi, p);
        }
        return new Bounds((lo + hi) * 0.5f, hi - lo);
    }

    /// Each vertex takes the sum of its triangles' face normals, which weighs each face by its area.
    public void RecalculateNormals()
    {
        var sum = new Vector3[verts.Length];
        foreach (int[] t in subs)
        {
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = verts[t[i]];
                Vector3 face = Vector3.Cross(verts[t[i + 1]] - a, verts[t[i + 2]] - a);
                sum[t[i]] += face;
                sum[t[i + 1]] += face;
                sum[t[i + 2]] += face;
            }
        }
        for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
        norms = sum;
    }

    /// Tangents along the first uv channel's u direction, made square to the normals (w is 1).
    public void RecalculateTangents()
    {
        Vector2[] uv = uvs[0];
        var sum = new Vector3[verts.Length];
        foreach (int[] t in subs)
        {
            for (int i = 0; uv != null && i + 2 < t.Length; i += 3)
            {
                int a = t[i], b = t[i + 1], c = t[i + 2];
                Vector2 d1 = uv[b] - uv[a], d2 = uv[c] - uv[a];
                float r = d1.x * d2.y - d2.x * d1.y;
                if (Mathf.Abs(r) < 1e-12f) continue;
                Vector3 dir = ((verts[b] - verts[a]) * d2.y - (verts[c] - verts[a]) * d1.y) / r;
                sum[a] += dir;
                sum[b] += dir;
                sum[c] += dir;
            }
        }
        tans = new Vector4[verts.Length];
        for (int i = 0; i < sum.Length; i++)
        {
            Vector3 n = norms != null && i < norms.Length ? norms[i] : Vector3.zero;
            Vector3 t = (sum[i] - n * Vector3.Dot(n, sum[i])).normalized;
            // w is always 1 here. Unity sets it to -1 where the uv mapping is mirrored.
            tans[i] = new Vector4(t.x, t.y, t.z, 1f);
        }
    }

    /// Replaces this mesh with the given meshes' first submeshes, each moved by its matrix, in one
    /// submesh or one submesh each.
    public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
    {
        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var uv = new List<Vector2>();
        var c = new List<Color>();
        var parts = new List<int[]>();
        var merged = new List<int>();
        bool hasN = false, hasUv = false, hasC = false;
        foreach (CombineInstance ci in combine)
        {
            Mesh m = ci.mesh;
            if (m == null) continue;
            Matrix4x4 t = useMatrices ? ci.transform : Matrix4x4.identity;
            int start = v.Count;
            for (int i = 0; i < m.verts.Length; i++)
            {
                v.Add(t.MultiplyPoint3x4(m.verts[i]));
                n.Add(m.norms != null ? t.MultiplyVector(m.norms[i]).normalized : Vector3.zero);
                uv.Add(m.uvs[0] != null ? m.uvs[0][i] : default);
                c.Add(m.cols != null ? m.cols[i] : Color.white);
            }
            hasN |= m.norms != null;
            hasUv |= m.uvs[0] != null;
            hasC |= m.cols != null;
            // Only submesh 0 is taken, and tangents and the other uv channels are dropped. Unity
            // takes the submesh named by each CombineInstance's subMeshIndex and carries tangents
            // and all uv channels.
            int[] tris = (int[])m.subs[0].Clone();
            for (int i = 0; i < tris.Length; i++) tris[i] += start;
            if (mergeSubMeshes) merged.AddRange(tris);
            else parts.Add(tris);
        }
        Clear();
        verts = v.ToArray();
        norms = hasN ? n.ToArray() : null;
        uvs[0] = hasUv ? uv.ToArray() : null;
        cols = hasC ? c.ToArray() : null;
        if (mergeSubMeshes || parts.Count == 0) parts.Add(merged.ToArray());
        subs = parts;
        RecalculateBounds();
    }

    internal override Object EngineCopy()
    {
        var copy = (Mesh)MemberwiseClone();
        copy.uvs = (Vector2[][])uvs.Clone();
        copy.subs = new List<int[]>(subs);
        copy.shapeNames = new List<string>(shapeNames);
        copy.shapeFrames = new List<BlendFrame>(shapeFrames);
        return copy;
    }
}

public struct CombineInstance
{
    public Mesh mesh { get; set; }
    public Matrix4x4 transform { get; set; }
}

public struct BoneWeight
{
    public int boneIndex0 { get; set; }
    public int boneIndex1 { get; set; }
    public int boneIndex2 { get; set; }
    public int boneIndex3 { get; set; }
    public float weight0 { get; set; }
    public float weight1 { get; set; }
    public float weight2 { get; set; }
    public float weight3 { get; set; }
}
