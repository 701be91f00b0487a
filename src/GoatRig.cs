/*
 * Builds and animates one goat of a chariot team. The first Build call constructs a skinned mesh
 * that every later goat shares, then gives each goat its own 22-bone hierarchy and renderer. A
 * GoatRig wraps such a goat by finding those bones by name. Each Update call advances the gait
 * state and the idle behaviour in Think even when nothing is drawn, so the stride phase keeps
 * running. Bones are only posed, and step sounds only played, when the goat is near and its skin
 * is visible.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

// One goat of the chariot's team: a skinned mesh built once and shared, posed
// every frame.
internal class GoatRig
{
    private static Mesh sharedMesh;
    private static int[] usedSlots;

    /// <summary>
    /// Any bone not found by name stays null, and every later use of a bone checks for that.
    /// </summary>
    private readonly Transform[] bones = new Transform[22];
    private float bleatAt = -1f;

    private readonly GoatArt.State state = new();
    private readonly Vector3[] euler = new Vector3[22];
    /// <summary>
    /// The hips' rest position is kept so each frame's lift is added to it rather than piling up
    /// from frame to frame.
    /// </summary>
    private readonly Vector3 hipsRest;
    private readonly SkinnedMeshRenderer skin;
    private readonly Transform root;
    public readonly float Side;
    public readonly int Index;
    private float still;
    private float nextIdea;
    private float lookTarget;
    private float lastPhase;

    public GoatRig(Transform goat, int index)
    {
        root = goat;
        Index = index;
        Side = goat.localPosition.x < 0f ? -1f : 1f;
        state.Seed = index * 7 + 3;
        Transform[] found = goat.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < 22; i++)
            foreach (Transform t in found)
                if (t.name == GoatArt.Names[i]) { bones[i] = t; break; }
        hipsRest = bones[0] != null ? bones[0].localPosition : Vector3.zero;
        skin = goat.GetComponentInChildren<SkinnedMeshRenderer>();
        nextIdea = Time.time + Random.Range(1f, 4f);
    }

    // a bone's displaced point: the rest point carried by the bone as it stands
    // this frame
    public Vector3 BonePoint(int bone, Vector3 rest)
    {
        Transform b = bones[bone];
        // Subtracting the bone head turns a point in the mesh's rest space into the bone's local
        // space, the same mapping the bindposes use.
        return b != null ? b.TransformPoint(rest - GoatArt.BoneHead[bone]) : root.TransformPoint(rest);
    }

    public Vector3 Mouth()
    {
        Transform head = bones[5];
        return head != null ? head.TransformPoint(GoatArt.MouthLocal) : root.position;
    }

    /// <summary>
    /// Only stores the values; they take effect at the next Pose.
    /// </summary>
    public void Call(float headsUp, float roar)
    {
        state.HeadsUp = headsUp;
        state.Roar = roar;
    }

    public void Update(float dt, float speed, float turn, bool near, bool airborne)
    {
        state.Time += dt;
        // Turning in place still drives the legs. For example, speed 0 and turn 2 give a pace of
        // 1.8, and dividing by 1.3 makes the gait speed about 1.38.
        float pace = Mathf.Max(Mathf.Abs(speed), Mathf.Abs(turn) * 0.9f);
        if (airborne) pace = Mathf.Max(pace, 10f);
        state.Turn = Mathf.Lerp(state.Turn, turn, dt * 4f);
        state.Speed = pace / 1.3f;
        state.Phase += GoatArt.Cadence(pace / 1.3f) * dt;
        Think(dt, pace);
        // With no skin renderer, only the distance check decides whether to pose.
        if (!near || skin != null && !skin.isVisible) return;

        GoatArt.Pose(state, euler, out float lift);
        for (int i = 0; i < 22; i++)
            if (bones[i] != null) bones[i].localRotation = Quaternion.Euler(euler[i]);
        if (bones[0] != null) bones[0].localPosition = hipsRest + Vector3.up * lift;

        // a step sound at each half of the stride
        if (pace > 0.8f && !airborne)
        {
            // A wrap of the fractional phase marks one foot's step and crossing 0.5 marks the
            // other's, giving two sounds per stride.
            float phase = state.Phase - Mathf.Floor(state.Phase);
            if (phase < lastPhase)
                GoatSounds.Step(bones[12] != null ? bones[12].position : root.position, pace);
            if (lastPhase < 0.5f && phase >= 0.5f)
                GoatSounds.Step(bones[21] != null ? bones[21].position : root.position, pace);
            lastPhase = phase;
        }
    }

    // standing still, the goat now and then looks around and bleats a bolt
    private void Think(float dt, float pace)
    {
        // Time spent standing still builds up only while pace stays under 0.1 and resets as soon
        // as the goat moves.
        still = pace < 0.1f ? still + dt : 0f;
        if (still < 1.5f) bleatAt = -1f;
        else if (Time.time >= nextIdea)
        {
            // Every 3–7 s of standing, the goat has a 30% chance to bleat and picks a new head
            // turn within ±35°.
            nextIdea = Time.time + Random.Range(3f, 7f);
            if (Random.value < 0.3f) bleatAt = Time.time;
            lookTarget = Random.Range(-35f, 35f);
        }
        float since = bleatAt < 0f ? 99f : Time.time - bleatAt;
        // This holds only on the frame where the time since the bleat passes 0.25 s, so each bleat
        // spawns at most one bolt.
        if (since >= 0.25f && since - Time.deltaTime < 0.25f && skin != null && skin.isVisible)
        {
            Transform head = bones[5];
            Vector3 dir = head != null ? head.TransformDirection(new Vector3(0f, -0.25f, 1f)).normalized : root.forward;
            GoatBolt.Spawn(Mouth(), dir);
        }
        state.Graze = 0f;
        // Bleat rises at 6 per second, reaching full within about 0.17 s, and holds for 0.8 s
        // after a bleat.
        state.Bleat = Mathf.MoveTowards(state.Bleat, since < 0.8f ? 1f : 0f, dt * 6f);
        state.LookYaw = Mathf.MoveTowards(state.LookYaw, still > 1.5f ? lookTarget : 0f, dt * 30f);
    }

    // Welds normals of vertices that share a position (rounded) and a first bone;
    // the angle guard keeps folds and part boundaries hard.
    private static void WeldNormals(Mesh mesh)
    {
        Vector3[] v = mesh.vertices, n = mesh.normals;
        BoneWeight[] w = mesh.boneWeights;
        var groups = new Dictionary<Vector3Int, List<int>>();
        for (int i = 0; i < v.Length; i++)
        {
            // Positions are rounded to a 1/5000-unit grid, so vertices split by UV or material
            // seams fall into the same group.
            Vector3Int key = new(Mathf.RoundToInt(v[i].x * 5000f),
                Mathf.RoundToInt(v[i].y * 5000f), Mathf.RoundToInt(v[i].z * 5000f));
            if (!groups.TryGetValue(key, out List<int> g))
                groups[key] = g = new List<int>(2);
            g.Add(i);
        }
        // Reading the original normals while writing into a copy keeps the result independent of
        // the order in which vertices are visited.
        var smoothed = (Vector3[])n.Clone();
        foreach (List<int> g in groups.Values)
        {
            if (g.Count < 2) continue;
            foreach (int i in g)
            {
                Vector3 sum = Vector3.zero;
                foreach (int j in g)
                    if (w[j].boneIndex0 == w[i].boneIndex0
                        && Vector3.Dot(n[i], n[j]) > 0.2f)
                        sum += n[j];
                if (sum.sqrMagnitude > 1e-8f) smoothed[i] = sum.normalized;
            }
        }
        mesh.normals = smoothed;
    }

    public static void Build(Transform parent, Material[] all, string name, Vector3 at, int variant)
    {
        // Only the first call builds the mesh, and all later goats reuse it along with its slot
        // list.
        if (sharedMesh == null)
        {
            var weights = new List<GoatArt.Weight>();
            if (GoatArt.RamBytes == null)
                using (var s = typeof(GoatArt).Assembly.GetManifestResourceStream(
                    "LoreAccurateDemigods.Models.goat_ram.mesh"))
                using (var ms = new System.IO.MemoryStream()) { s?.CopyTo(ms); GoatArt.RamBytes = ms.ToArray(); }
            ThroneArt.MeshData m = GoatArt.Build(weights, 0);
            ThroneArt.Sanitize(m);
            sharedMesh = new Mesh { name = "lad_goat_" + variant };
            // 16-bit indices cannot address more than 65535 vertices.
            if (m.Vertices.Count > 65000) sharedMesh.indexFormat =
                UnityEngine.Rendering.IndexFormat.UInt32;
            sharedMesh.SetVertices(m.Vertices);
            sharedMesh.SetUVs(0, m.Uvs);
            // only the material slots that carry triangles become submeshes
            var slots = new List<int>();
            for (int s = 0; s < 11; s++) if (m.Triangles[s].Count > 0) slots.Add(s);
            sharedMesh.subMeshCount = slots.Count;
            // Submesh i draws slot usedSlots[i], and the materials are picked by that same mapping
            // further down.
            for (int i = 0; i < slots.Count; i++) sharedMesh.SetTriangles(m.Triangles[slots[i]], i);
            var bw = new BoneWeight[weights.Count];
            for (int i = 0; i < weights.Count; i++) bw[i] = new BoneWeight
            {
                boneIndex0 = weights[i].B0, weight0 = weights[i].W0,
                boneIndex1 = weights[i].B1, weight1 = weights[i].W1,
            };
            sharedMesh.boneWeights = bw;
            var binds = new Matrix4x4[22];
            for (int i = 0; i < binds.Length; i++)
                binds[i] = Matrix4x4.Translate(-GoatArt.BoneHead[i]);
            sharedMesh.bindposes = binds;
            sharedMesh.RecalculateNormals();
            WeldNormals(sharedMesh);
            // Tangents are computed after the welded normals so that they follow them.
            sharedMesh.RecalculateTangents();
            sharedMesh.RecalculateBounds();
            usedSlots = slots.ToArray();
        }
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.transform.localScale = Vector3.one * 1.3f;
        var bones = new Transform[22];
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i] = new GameObject(GoatArt.Names[i]).transform;
            int p = GoatArt.Parent[i];
            bones[i].SetParent(p < 0 ? go.transform : bones[p], false);
            // Each bone's local position is its offset from its parent's head, so at rest every
            // head sits at BoneHead in the goat's space.
            bones[i].localPosition = p < 0 ? GoatArt.BoneHead[i] : GoatArt.BoneHead[i] - GoatArt.BoneHead[p];
        }
        var sk = new GameObject("goat_skin");
        sk.transform.SetParent(go.transform, false);
        var r = sk.AddComponent<SkinnedMeshRenderer>();
        r.sharedMesh = sharedMesh;
        r.bones = bones;
        r.rootBone = bones[0];
        var mats = new Material[usedSlots.Length];
        for (int i = 0; i < usedSlots.Length; i++) mats[i] = all[usedSlots[i]];
        r.sharedMaterials = mats;
        // fixed bounds, large enough for every pose the gait reaches
        r.localBounds = new Bounds(new Vector3(0f, 0.2f, 0.4f), new Vector3(1.4f, 2.4f, 2.6f));
        r.updateWhenOffscreen = false;
        r.quality = SkinQuality.Bone2;
    }
}
