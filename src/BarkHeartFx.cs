/*
 * Draws a glowing rune and veins on a player's chest while a flag on his network object says the
 * honeyed bark is worn, and removes them when it is not. Tick publishes the local player's worn
 * state to his ZDO every half second and passes every player's flag to the Worn setter. LateUpdate
 * waits for the visual to show, then Build bakes his skinned meshes into one world-space skin in
 * the static allV/allN/allT lists, finds the chest on it and lays veins and rune there. Those
 * lists are reused by every wearer's build, so a vein mesh keeps its own copies. An armour change
 * clears everything so the next frames rebuild against the new shape.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using LoreAccurateDemigods;

namespace LoreAccurateDemigods
{
    // The honeyed bark, taken up: a rune burns on the wearer's chest and veins
    // rise from it for as long as the armour is worn, and go the moment it is
    // taken off.
    //
    // Everything is generated at runtime from the wearer's own body: a mesh
    // is baked from his posed skinned meshes, the chest is found from the
    // bones, and the rune and the veins are laid on that patch, following
    // his skin's bend. The veins ride his skin as it moves; the glow and the
    // embers hang on his chest bone.
    [DefaultExecutionOrder(10005)] // after VisEquipment applied the worn skins
    internal class BarkHeartFx : MonoBehaviour
    {
        /// <summary>
        /// The ZDO int key holding 1 while worn and 0 otherwise, written by Tick for the local
        /// player and read for all players.
        /// </summary>
        public const string WornKey = "lad_bark_worn";

        // The humanoid bones we use, indexed by the constants below.
        private static readonly HumanBodyBones[] BoneIds =
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest,
            HumanBodyBones.Neck, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg
        };
        /// <summary>
        /// Indices into BoneIds, BoneNames and bones. The three arrays run in the same order, so
        /// one index names the same bone in each.
        /// </summary>
        private const int Hips = 0, Spine = 1, Chest = 2, Neck = 3, Head = 4;
        private const int LArm = 5, LFore = 6, LHand = 7, RArm = 8, RFore = 9, RHand = 10;
        private const int LThigh = 11, LShin = 12, RThigh = 13, RShin = 14;

        /// <summary>
        /// Returns a getter for the named int field of VisEquipment, or null when the field does
        /// not exist or the accessor cannot be made. Armour then reads 0 for that part instead of
        /// throwing.
        /// </summary>
        private static AccessTools.FieldRef<VisEquipment, int> Field(string name)
        {
            try
            {
                return AccessTools.Field(typeof(VisEquipment), name) != null
                    ? AccessTools.FieldRefAccess<VisEquipment, int>(name) : null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Hashes of the worn chest and leg items. Armour combines them so that an equipment change
        /// can be detected.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> chestHash = Field("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> legHash = Field("m_currentLegItemHash");
        /// <summary>
        /// Rig bone names tried in Awake under the hips' parent. Entry i stands for the same bone
        /// as BoneIds[i].
        /// </summary>
        private static readonly string[] BoneNames =
        {
            "Hips", "Spine", "Spine1", "Neck", "Head",
            "LeftArm", "LeftForeArm", "LeftHand", "RightArm", "RightForeArm", "RightHand",
            "LeftUpLeg", "LeftLeg", "RightUpLeg", "RightLeg"
        };

        /// <summary>
        /// Cached in Awake from the same GameObject. Visual is the player's visual transform and
        /// the parent of every vein holder.
        /// </summary>
        private Player player;
        private Transform visual;
        private VisEquipment vis;
        /// <summary>
        /// World-space bone transforms found in Awake, indexed by the constants above. Any entry
        /// may be null except Chest, which falls back to Spine.
        /// </summary>
        private readonly Transform[] bones = new Transform[BoneIds.Length];

        /// <summary>
        /// Worn is the wanted state. Built is set once a Build has either laid the effect or found
        /// the chest covered, and Clear resets it.
        /// </summary>
        private bool worn;
        private bool built;
        /// <summary>
        /// Times compared against Time.time: nextTry for the next Build attempt, nextCheck for the
        /// next armour test, nextBeat for the next colour pulse.
        /// </summary>
        private float nextTry;
        private float nextCheck;
        private float nextBeat;
        /// <summary>
        /// Consecutive failed Build attempts. After six of them the retry interval grows from 0.4 s
        /// to 3 s.
        /// </summary>
        private int fails;
        /// <summary>
        /// Armour() as it was when the current effect was built. A different value later makes
        /// LateUpdate clear and rebuild.
        /// </summary>
        private int armour;
        /// <summary>
        /// Everything Clear destroys: spawned GameObjects and generated meshes. Dists and colours
        /// run parallel to meshes, one per-vertex array per mesh, and are used by Beat.
        /// </summary>
        private readonly List<GameObject> pieces = new List<GameObject>();
        private readonly List<Mesh> meshes = new List<Mesh>();
        private readonly List<Mesh> meshesToFree = new List<Mesh>();
        private readonly List<float[]> dists = new List<float[]>();
        private readonly List<Color32[]> colours = new List<Color32[]>();
        private Light glow;
        private ParticleSystem embers;
        /// <summary>
        /// Shared scratch mesh and lists for baking. They are static, so one instance's Build
        /// overwrites them for all the others.
        /// </summary>
        private static Mesh baked;
        private static readonly List<Vector3> bakedV = new List<Vector3>();
        private static readonly List<Vector3> allV = new List<Vector3>();
        private static readonly List<Vector3> bakedN = new List<Vector3>();
        private static readonly List<Vector3> allN = new List<Vector3>();
        private static readonly List<int> bakedT = new List<int>();
        private static readonly List<int> allT = new List<int>();
        /// <summary>
        /// The last placing way logged. It is static, so the log line fires only when the way
        /// changes across wearers.
        /// </summary>
        private static int placedWay = -1;
        /// <summary>
        /// The way Placing chose for this wearer's body. Covered and Ride transform other bakes
        /// with it so all meshes land in the same space.
        /// </summary>
        private int wayUsed;
        /// <summary>
        /// The "body" renderer when one was baked alone, otherwise null. A non-null value selects
        /// the riding vein path.
        /// </summary>
        private SkinnedMeshRenderer skinSource;
        private static readonly List<Vector3> coverV = new List<Vector3>();
        private static readonly List<int> coverT = new List<int>();

        // Worn pieces the veins are not laid on: hair, beard, helmet,
        // shoulders, utility items, trinkets and the items in hand or on the
        // back.
        private static readonly string[] SkipFields =
        {
            "m_hairItemInstance", "m_beardItemInstance", "m_helmetItemInstance",
            "m_shoulderItemInstances", "m_utilityItemInstances", "m_trinketItemInstances",
            "m_rightItemInstance", "m_leftItemInstance", "m_rightBackItemInstance", "m_leftBackItemInstance"
        };

        /// <summary>
        /// Returns the player's existing component or adds one. Adding it runs Awake at once, so
        /// bones are looked up at that moment.
        /// </summary>
        public static BarkHeartFx Of(Player player)
        {
            var fx = player.GetComponent<BarkHeartFx>();
            return fx != null ? fx : player.gameObject.AddComponent<BarkHeartFx>();
        }

        /// <summary>
        /// Write-only switch. A real change restarts the build delay.
        /// </summary>
        public bool Worn
        {
            set
            {
                // Setting the same value again does not push nextTry back, so Tick's repeated
                // calls every half second cannot keep delaying the build.
                if (value != worn)
                {
                    worn = value;
                    nextTry = Time.time + 0.3f;   // after FejdStartup or equip has settled
                }
                if (value || built) enabled = true;   // a component asleep cannot hear the toggle off
            }
        }

        /// <summary>
        /// Collects bones from the Animator when the rig is humanoid, then overrides them with
        /// transforms found by name. Without an Animator only the name search applies.
        /// </summary>
        private void Awake()
        {
            player = GetComponent<Player>();
            var v = player.GetVisual();
            visual = v != null ? v.transform : null;
            vis = GetComponent<VisEquipment>();
            var anim = v != null ? v.GetComponentInChildren<Animator>() : null;
            if (anim != null && anim.isHuman)
                for (int i = 0; i < BoneIds.Length; i++)
                    bones[i] = anim.GetBoneTransform(BoneIds[i]);

            // the rig's bones are also looked up by name under the hips' parent
            // (or the visual); what is found by name replaces the animator's answer
            var rig = bones[Hips] != null && bones[Hips].parent != null ? bones[Hips].parent : visual;
            if (rig != null)
                for (int i = 0; i < BoneNames.Length; i++)
                {
                    var t = Find(rig, BoneNames[i]);
                    if (t != null) bones[i] = t;
                }

            // Hips and chest are required by LateUpdate; a rig without a chest bone uses the spine
            // in its place.
            if (bones[Chest] == null) bones[Chest] = bones[Spine];
        }

        /// <summary>
        /// Depth-first search that returns the first transform with that exact name, checking a
        /// node before its children. Returns null when none matches.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var t = Find(root.GetChild(i), name);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Combines the two hashes as chest × 31 + leg, for example 5 × 31 + 7 = 162. Overflow
        /// wraps in unchecked int arithmetic. It is 0 when VisEquipment is missing.
        /// </summary>
        private int Armour()
        {
            if (vis == null) return 0;
            // A missing field reads as 0, so only the other hash can register a change.
            return (chestHash != null ? chestHash(vis) : 0) * 31 + (legHash != null ? legHash(vis) : 0);
        }

        // the visual counts as shown while it is not scaled down to nothing
        private bool Shown => visual != null && visual.localScale.x > 0.05f;

        /// <summary>
        /// Runs every frame while enabled. It tears down when unworn, retries building when it is
        /// not yet built, checks for armour changes, then animates.
        /// </summary>
        private void LateUpdate()
        {
            // Disabling only after Clear, so a built effect is always removed before the component
            // sleeps. The Worn setter wakes it again.
            if (!worn)
            {
                if (built) Clear();
                enabled = false;
                return;
            }
            // Without these bones nothing can be placed. Worn is dropped so this is logged once,
            // until Tick sets the flag again.
            if (bones[Chest] == null || bones[Hips] == null)
            {
                Plugin.Log("Honeyed bark: no chest or hips bone found on "
                    + player.GetPlayerName() + " - nothing drawn.");
                worn = false;
                enabled = false;
                return;
            }
            // Build only runs when the visual is shown; a hidden or shrunk visual would bake a
            // useless skin.
            if (!built)
            {
                if (Time.time >= nextTry && Shown)
                {
                    // The interval is chosen before fails is incremented. Attempts made while
                    // fails is 0–5 (six of them) retry after 0.4 s, and later ones after 3 s.
                    nextTry = Time.time + (fails < 6 ? 0.4f : 3f);
                    fails++;
                    Build();
                    // Built is also set when the chest is covered, so that case counts as a
                    // success too.
                    if (built) fails = 0;
                }
                return;
            }
            // Armour is compared four times a second rather than every frame.
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 0.25f;
                if (Armour() != armour) // armour change - the mesh must be rebuilt against its new shape
                {
                    Clear();
                    nextTry = Time.time + 0.1f;
                    fails = 0;
                    return;
                }
            }
            // the veins follow his skin and beat only while shown and near the camera
            bool show = Shown;
            // Re-skinning bakes his mesh each frame, so it is skipped unless the vein renderer is
            // on screen and within 35 m of the camera.
            if (show && ride != null && rideRenderer != null && rideRenderer.isVisible && Near(35f)) Ride();
            if (glow != null) glow.enabled = show;
            if (embers != null)
            {
                var em = embers.emission;
                em.enabled = show;
            }
            // Vertex colours are rewritten ten times a second at most, and only within 30 m.
            if (show && Time.time >= nextBeat)
            {
                nextBeat = Time.time + 0.1f;
                if (Near(30f)) Beat(Time.time);
            }
        }

        // true when there is no camera or it is within the given distance
        private bool Near(float metres)
        {
            var camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // Compares squared distances to avoid a square root. 30 m becomes 900.
            return camera == null || (camera.position - transform.position).sqrMagnitude < metres * metres;
        }

        /// <summary>
        /// Writes every vein mesh's vertex colours from the per-vertex distances and the time. The
        /// light's intensity follows the pulse at distance 0.
        /// </summary>
        private void Beat(float time)
        {
            for (int m = 0; m < meshes.Count; m++)
            {
                var d = dists[m];
                var c = colours[m];
                for (int i = 0; i < d.Length; i++)
                {
                    // Brightness lies at 0.7 plus 0.2 times the pulse. A pulse of 0.5 gives h =
                    // 0.8 and b = (byte)204.
                    float h = 0.7f + 0.2f * BarkHeartArt.Beat(time, d[i]);
                    byte b = (byte)(255f * h);
                    c[i] = new Color32(b, b, b, 255);
                }
                meshes[m].colors32 = c;
            }
            // The same pulse of 0.5 gives an intensity of 0.3 + 0.125 = 0.425.
            if (glow != null) glow.intensity = 0.3f + 0.25f * BarkHeartArt.Beat(time, 0f);
        }

        /// <summary>
        /// Bakes his skin, aims a probe at his chest, and either marks the chest as covered or
        /// grows veins and the rune there. Every early return leaves built false, so LateUpdate
        /// tries again.
        /// </summary>
        private void Build()
        {
            armour = Armour();
            GameObject probe = null;
            Mesh skin = null;
            // The global physics setting is saved here and restored in finally, even when an
            // exception is thrown.
            bool back = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true; // both faces: our probes aim both ways
            try
            {
                // Only active renderers are included. A renderer named "body" anywhere among them
                // switches to body-only baking.
                var skinned = visual.GetComponentsInChildren<SkinnedMeshRenderer>(false);
                bool body = false;
                // This scan does not check enabled, so a disabled body renderer still stops the
                // other pieces from being baked.
                foreach (var r in skinned) body |= r.name == "body";
                var skip = Skipped();
                allV.Clear(); allN.Clear(); allT.Clear();
                // Created once and shared. It is cleared after use so the baked data does not
                // linger.
                if (baked == null) baked = new Mesh();
                foreach (var r in skinned)
                {
                    if (!r.enabled || r.sharedMesh == null) continue;

                    // with a body mesh only it is used; without one (the preview)
                    // every piece not skipped is baked into one skin
                    if (body ? r.name != "body" : Under(r.transform, skip)) continue;
                    skinSource = body ? r : null;
                    // BakeMesh produces the current skinned pose in the renderer's own space.
                    // Placing works out which matrix brings it into the bones' world space.
                    r.BakeMesh(baked);
                    baked.GetVertices(bakedV);
                    baked.GetNormals(bakedN);

                    // the matrix that puts the baked vertices around his bones
                    var way = Placing(r.transform, bakedV);
                    // Triangle indices are offset by the number of vertices already gathered, so
                    // several renderers merge into one vertex list.
                    int at = allV.Count;
                    for (int i = 0; i < bakedV.Count; i++)
                    {
                        allV.Add(way.MultiplyPoint3x4(bakedV[i]));
                        // A bake without normals gets up instead, keeping allN the same length as
                        // allV.
                        allN.Add(i < bakedN.Count ? way.MultiplyVector(bakedN[i]).normalized : Vector3.up);
                    }
                    // All submeshes are merged into one triangle list, since the probe only needs
                    // the surface.
                    for (int s = 0; s < baked.subMeshCount; s++)
                    {
                        baked.GetTriangles(bakedT, s);
                        for (int i = 0; i < bakedT.Count; i++) allT.Add(bakedT[i] + at);
                    }
                }
                baked.Clear();
                // 300 indices is 100 triangles.
                if (allT.Count < 300) // too little skin to work with
                {
                    Plugin.Log("Honeyed bark: no skin found to lay the rune on (" + (allT.Count / 3)
                        + " triangles, body found: " + body + ").");
                    return;
                }

                // The probe: his own baked skin as one mesh (backfaces queried
                // as well), aimed at the chest.
                skin = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                // UInt32 indices allow more than 65535 merged vertices.
                skin.SetVertices(allV);
                skin.SetTriangles(allT, 0);
                skin.RecalculateBounds();
                probe = new GameObject("lad_bark_probe");
                var col = probe.AddComponent<MeshCollider>();
                col.sharedMesh = skin;
                // Pushes pending transform changes to the physics scene before the new collider is
                // raycast.
                Physics.SyncTransforms();

                // Casts along the segment from one point to another against the probe collider
                // only. The returned normal is flipped to face back toward the caster, so both
                // faces can be used.
                BarkHeartArt.Cast hit = (Vector3 from, Vector3 to, out Vector3 point, out Vector3 normal) =>
                {
                    var d = to - from;
                    float len = d.magnitude;
                    if (len > 1e-5f && col.Raycast(new Ray(from, d / len), out RaycastHit h, len))
                    {
                        point = h.point;
                        // A normal pointing along the ray, as it would on a backface hit, is
                        // negated.
                        normal = Vector3.Dot(h.normal, d) > 0f ? -h.normal : h.normal;
                        return true;
                    }
                    point = normal = Vector3.zero;
                    return false;
                };

                // His right from the shoulder line (or the transform); the
                // direction the probe comes from is turned to agree with the
                // transform's forward.
                var right = Vector3.ProjectOnPlane(
                    bones[LArm] != null && bones[RArm] != null
                        ? bones[RArm].position - bones[LArm].position : transform.right,
                    Vector3.up).normalized;
                // The cross of horizontal right with up, flipped together with right when it
                // points clearly against the transform's forward (dot below -0.3). The probes
                // start 0.45 m out along it.
                var behind = Vector3.Cross(right, Vector3.up);
                if (Vector3.Dot(behind, transform.forward) < -0.3f) { behind = -behind; right = -right; }

                var segs = Segments();

                // where the rune goes: between the chest and neck bones (or above the chest),
                // centred between the shoulders
                var aim = bones[Neck] != null
                    ? Vector3.Lerp(bones[Chest].position, bones[Neck].position, 0.4f)
                    : bones[Chest].position + Vector3.up * 0.12f;
                // The aim is moved sideways onto the shoulders' midpoint along right, keeping its
                // height and depth. The seed is then 40% of the way from the chest bone to the
                // neck, or 12 cm above the chest.
                if (bones[LArm] != null && bones[RArm] != null)
                    aim += right * Vector3.Dot((bones[LArm].position + bones[RArm].position) * 0.5f - aim, right);
                var seed = aim;
                // a miss by the collider falls back to searching his triangles directly
                if (!hit(seed + behind * 0.45f, seed, out var heart, out var n)
                    && Direct(seed + behind * 0.45f, seed, out heart, out n))
                {
                    // From here on every later cast, including those in Grow and RunePatch, uses
                    // the slower exact triangle search.
                    Plugin.Log("Honeyed bark: the probe missed his skin; searching his triangles directly.");
                    // When both the collider and Direct miss, the else-if below casts with the
                    // collider again, misses, logs and returns.
                    hit = Direct;
                }
                else if (!hit(seed + behind * 0.45f, seed, out heart, out n))
                {
                    Plugin.Log("Honeyed bark: his chest was not found on his skin (" + (allT.Count / 3)
                        + " triangles, skin bounds " + skin.bounds.center + " size " + skin.bounds.size
                        + ", aimed at " + seed + " facing " + behind + ").");
                    return;
                }

                // armour over that spot hides it: nothing is drawn then
                if (Covered(skinned, skip, heart, n))
                {
                    Plugin.Log("Honeyed bark: " + player.GetPlayerName()
                        + "'s breast is covered by armour - the rune stays hidden under it.");
                    // Built with no pieces: LateUpdate keeps checking the armour every quarter
                    // second and rebuilds once it changes.
                    built = true;
                    nextCheck = Time.time + 1f;
                    return;
                }
                // The player ID seeds Grow, masked to a non-negative int, so his veins are laid
                // the same way each build. An ID of 0 takes the fixed seed 11.
                var goal = BarkHeartArt.Goals(i => B(i), behind, right);
                var strips = BarkHeartArt.Grow(segs, hit, heart, n, 2, goal,
                    player.GetPlayerID() == 0 ? 11 : (int)(player.GetPlayerID() & 0x7fffffff));
                // MakeSkin runs before MakeRune and uses the rv/rt lists and allT/allV while they
                // still hold this build's data.
                MakeSkin(strips, segs, hit, heart, n);
                MakeRune(heart, n);
                built = true;
                nextCheck = Time.time + 1f;
                // Colours are set at once instead of waiting up to 0.1 s for LateUpdate's first
                // beat.
                Beat(Time.time);
                Plugin.Log("Honeyed bark: rune and " + strips.Count + " veins laid on "
                    + player.GetPlayerName() + " (" + (allT.Count / 3)
                    + " triangles; heart " + (heart.y - transform.position.y).ToString("0.00")
                    + " m over his feet, chest bone " + bones[Chest].name + ").");
            }
            catch (Exception e)
            {
                Plugin.Log("The honeyed bark's cracks could not be laid: " + e.Message);
            }
            finally
            {
                // The probe collider and skin mesh exist only for this build. The veins keep their
                // own meshes.
                Physics.queriesHitBackfaces = back;
                if (probe != null) Destroy(probe);
                if (skin != null) Destroy(skin);
            }
        }

        // the matrix for each way a renderer's vertices may be placed (see Placing):
        // 0 = its full local-to-world matrix, 1 = position and rotation only, 2 = its scale undone
        private Matrix4x4 Way(Transform r, int w)
        {
            // Scale components are clamped to 1e-6 before inverting, so a zero scale cannot divide
            // by zero.
            var s = r.lossyScale;
            return w == 2 ? Matrix4x4.TRS(r.position, r.rotation,
                       new Vector3(1f / Mathf.Max(1e-6f, s.x), 1f / Mathf.Max(1e-6f, s.y), 1f / Mathf.Max(1e-6f, s.z)))
                 : w == 1 ? Matrix4x4.TRS(r.position, r.rotation, Vector3.one)
                 : r.localToWorldMatrix;
        }

        // where the baked vertices actually are: the first way whose bounds are of a body's
        // height and hold his hips and chest is kept (and remembered for the others);
        // if none fits, say so and use the first
        private Matrix4x4 Placing(Transform r, List<Vector3> v)
        {
            // Tries the same three matrices as Way. Bounds are built from v[0] and then every
            // third vertex from index 1, which saves time on large bakes.
            var s = r.lossyScale;
            var ways = new[] { r.localToWorldMatrix, Matrix4x4.TRS(r.position, r.rotation, Vector3.one),
                Matrix4x4.TRS(r.position, r.rotation, new Vector3(1f / Mathf.Max(1e-6f, s.x), 1f / Mathf.Max(1e-6f, s.y), 1f / Mathf.Max(1e-6f, s.z))) };
            var hips = bones[Hips].position; var chest = bones[Chest].position;
            for (int w = 0; w < ways.Length; w++)
            {
                var b = new Bounds(ways[w].MultiplyPoint3x4(v[0]), Vector3.zero);
                for (int i = 1; i < v.Count; i += 3) b.Encapsulate(ways[w].MultiplyPoint3x4(v[i]));
                // Expand grows the size by 0.1, so the bones may lie up to 5 cm outside the raw
                // bounds.
                var body = b; body.Expand(0.1f);
                // Heights between 1 m and 3.5 m count as a body. A renderer baked in the wrong
                // space would be scaled by its lossy scale and fail this test.
                if (b.size.y > 1f && b.size.y < 3.5f && body.Contains(hips) && body.Contains(chest))
                {
                    // Remembered for this instance only. Covered and Ride reuse it for their own
                    // bakes.
                    wayUsed = w; // the other pieces are placed the same way as him
                    if (w != placedWay) { placedWay = w; Plugin.Log("Honeyed bark: baked skin placed by way " + w + " (renderer scale " + s + ", bounds " + b.center + " size " + b.size + ")."); }
                    return ways[w];
                }
                if (w == ways.Length - 1) Plugin.Log("Honeyed bark: no way fits his bones (renderer scale " + s + ", last bounds " + b.center + " size " + b.size + ", hips " + hips + ", chest " + chest + ").");
            }
            // With no way fitting, the full local-to-world matrix is used.
            wayUsed = 0;
            return ways[0];
        }

        /// <summary>
        /// Exact ray–triangle test over every triangle in allT/allV, used when the collider misses.
        /// It keeps the nearest hit strictly between from and to and turns the normal against the
        /// ray, as the collider version does.
        /// </summary>
        private static bool Direct(Vector3 from, Vector3 to, out Vector3 point, out Vector3 normal)
        {
            var d = to - from;
            float len = d.magnitude;
            point = normal = Vector3.zero;
            if (len < 1e-5f) return false;
            d /= len;
            // Best starts at the segment length, so a hit beyond the end point is never taken.
            float best = len; bool hit = false;
            for (int i = 0; i + 2 < allT.Count; i += 3)
            {
                var a = allV[allT[i]];
                var e1 = allV[allT[i + 1]] - a;
                var e2 = allV[allT[i + 2]] - a;
                var p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                // A determinant near zero means the ray runs parallel to the triangle's plane.
                if (det is > -1e-9f and < 1e-9f) continue;
                float inv = 1f / det;
                var s = from - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                var q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(d, q) * inv;
                if (v < 0f || u + v > 1f) continue;
                float t = Vector3.Dot(e2, q) * inv;
                // t is the distance along the unit direction. Hits at or behind the start, or no
                // nearer than the best so far, are skipped.
                if (t <= 0f || t >= best) continue;
                best = t; hit = true; point = from + d * t;
                var facing = Vector3.Cross(e1, e2).normalized;
                // Uses the geometric face normal rather than vertex normals, flipped to face the
                // caster.
                normal = Vector3.Dot(facing, d) > 0f ? -facing : facing;
            }
            return hit;
        }

        // whether a worn piece other than his body (and not a skipped one) lies just over the heart
        private bool Covered(SkinnedMeshRenderer[] all, HashSet<Transform> skip, Vector3 heart, Vector3 n)
        {
            // Bakes every enabled, active worn piece except the body and the skipped ones into a
            // temporary collider, then casts one ray at the heart.
            coverV.Clear(); coverT.Clear();
            foreach (var r in all)
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy || r.sharedMesh == null) continue;
                if (r.name == "body" || Under(r.transform, skip)) continue;
                r.BakeMesh(baked);
                baked.GetVertices(bakedV);
                // Pieces that share his renderer's scale are placed correctly this way. That holds
                // because wayUsed was chosen on his body.
                var local = Way(r.transform, wayUsed); // his way: the test has to see the same face the rune is laid on
                int at = coverV.Count;
                for (int i = 0; i < bakedV.Count; i++) coverV.Add(local.MultiplyPoint3x4(bakedV[i]));
                for (int s = 0; s < baked.subMeshCount; s++)
                {
                    baked.GetTriangles(bakedT, s);
                    for (int i = 0; i < bakedT.Count; i++) coverT.Add(bakedT[i] + at);
                }
            }
            baked.Clear();
            // With no other pieces, nothing can cover him.
            if (coverT.Count == 0) return false;
            var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(coverV);
            mesh.SetTriangles(coverT, 0);
            var probe = new GameObject("lad_bark_cover_probe");
            try
            {
                var col = probe.AddComponent<MeshCollider>();
                col.sharedMesh = mesh;
                // Pushes the probe's transform to the physics scene before the raycast below.
                Physics.SyncTransforms();
                // from outside straight in to just above the skin: what would lie over it
                return col.Raycast(new Ray(heart + n * 0.35f, -n), out _, 0.348f);
            }
            finally { Destroy(probe); Destroy(mesh); }
        }

        // the roots of the worn pieces named in SkipFields
        private HashSet<Transform> Skipped()
        {
            // Reads each SkipFields field by reflection. A field that is absent or holds something
            // other than a GameObject or a list of them adds nothing.
            var set = new HashSet<Transform>();
            if (vis == null) return set;
            foreach (var name in SkipFields)
            {
                var f = AccessTools.Field(typeof(VisEquipment), name);
                var v = f != null ? f.GetValue(vis) : null;
                // The g != null test also rejects Unity objects that have been destroyed.
                if (v is GameObject g && g != null) set.Add(g.transform);
                else if (v is List<GameObject> list)
                    foreach (var entry in list) if (entry != null) set.Add(entry.transform);
            }
            return set;
        }

        /// <summary>
        /// True when t or any of its ancestors is a skipped root.
        /// </summary>
        private static bool Under(Transform t, HashSet<Transform> skip)
        {
            for (; t != null; t = t.parent) if (skip.Contains(t)) return true;
            return false;
        }

        /// <summary>
        /// A missing bone answers with the chest's position, so callers always receive a point.
        /// </summary>
        private Vector3 B(int i) => bones[i] != null ? bones[i].position : bones[Chest].position;

        /// <summary>
        /// Builds the skeleton's line segments, each tagged with the bone index it belongs to. A
        /// segment is left out when either end bone is missing.
        /// </summary>
        private BarkHeartArt.Seg[] Segments()
        {
            var s = new List<BarkHeartArt.Seg>();
            void Add(int a, int b, int bone)
            {
                if (bones[a] != null && bones[b] != null)
                    s.Add(new BarkHeartArt.Seg { A = bones[a].position, B = bones[b].position, Bone = bone });
            }
            // Both shoulder segments start at the neck and belong to the chest bone.
            Add(Hips, Spine, Hips); Add(Spine, Chest, Spine); Add(Chest, Neck, Chest); Add(Neck, Head, Neck);
            Add(Neck, LArm, Chest); Add(Neck, RArm, Chest);
            Add(LArm, LFore, LArm); Add(LFore, LHand, LFore);
            Add(RArm, RFore, RArm); Add(RFore, RHand, RFore);
            Add(Hips, LThigh, Hips); Add(Hips, RThigh, Hips);
            Add(LThigh, LShin, LThigh); Add(RThigh, RShin, RThigh);
            return s.ToArray();
        }

        /// <summary>
        /// Scratch lists for strips and rune: vertices, UVs, triangles and per-vertex distances. Rd
        /// feeds Beat's pulse.
        /// </summary>
        private static readonly List<Vector3> rv = new List<Vector3>();
        private static readonly List<Vector2> ruv = new List<Vector2>();
        private static readonly List<int> rt = new List<int>();
        private static readonly List<float> rd = new List<float>();

        /// <summary>
        /// Turns the strips and the rune patch into one two-submesh mesh. The mesh either rides the
        /// body's baked skin each frame or is skinned to bones once.
        /// </summary>
        private void MakeSkin(List<BarkHeartArt.Strip> strips, BarkHeartArt.Seg[] segs, BarkHeartArt.Cast cast, Vector3 heart, Vector3 n)
        {
            rv.Clear(); ruv.Clear(); rt.Clear(); rd.Clear();
            foreach (var strip in strips)
                BarkHeartArt.Ribbon(strip.P, strip.N, strip.W, strip.D, rv, ruv, rt, rd);
            // Rune triangles are appended after this count, so indices 0..crack-1 form submesh 0
            // and the rest submesh 1.
            int crack = rt.Count; // submesh 0: the veins; 1: the rune
            BarkHeartArt.RunePatch(segs, cast, heart, n, Vector3.up, rv, ruv, rt, rd); // the rune patch goes into its own submesh

            // with his body's renderer found, the veins ride its baked skin each frame
            if (skinSource != null && allV.Count == allN.Count && allV.Count > 0)
            {
                // AllT is static and overwritten by the next Build of any wearer. Ride indexes
                // this copy instead.
                allTCopy = allT.ToArray();
                MakeRiding(crack);
                return;
            }

            var holder = new GameObject("lad_bark_veins");
            holder.transform.SetParent(visual, false);
            var t = holder.transform;
            // One weight per vertex. The bone list is either his body's bones or the found rig
            // bones.
            var vw = new BoneWeight[rv.Count];
            Transform[] boneList = null;
            var skinMesh = skinSource != null ? skinSource.sharedMesh : null;

            // 1) each point takes the blended weights of the nearest triangle of his body
            if (skinMesh != null && skinMesh.isReadable && skinSource.bones != null && skinSource.bones.Length > 0)
            {
                // The weights line up with the baked vertices only when his body was the single
                // mesh baked, so their counts must agree.
                var bw = skinMesh.boneWeights ?? System.Array.Empty<BoneWeight>();
                if (bw.Length == allV.Count)
                {
                    boneList = skinSource.bones;
                    for (int i = 0; i < rv.Count; i++)
                    {
                        // Brute force over all triangles for each point. The closest triangle's
                        // barycentric weights then blend its three vertices' bone weights.
                        int bestTri = 0; float bestD = float.MaxValue; var bestW = new Vector3(1, 0, 0);
                        for (int j = 0; j + 2 < allT.Count; j += 3)
                        {
                            var k = Closest(rv[i], allV[allT[j]], allV[allT[j + 1]], allV[allT[j + 2]], out float d);
                            if (d < bestD) { bestD = d; bestTri = j; bestW = k; }
                        }
                        vw[i] = Blend(bw[allT[bestTri]], bw[allT[bestTri + 1]], bw[allT[bestTri + 2]], bestW);
                    }
                }
            }

            // 2) otherwise each point goes to the bones of its two nearest segments
            bool torso = boneList == null;
            // Fallback: bones are remapped into a list of just the found ones, and each point is
            // split between the bones of its two nearest segments.
            if (torso)
            {
                var torsoList = new List<Transform>();
                // Map turns a bone constant into an index into torsoList, or -1 when that bone was
                // not found.
                var map = new int[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    map[i] = bones[i] != null ? torsoList.Count : -1;
                    if (bones[i] != null) torsoList.Add(bones[i]);
                }
                boneList = torsoList.ToArray();
                for (int i = 0; i < rv.Count; i++)
                {
                    int first = -1, second = -1;
                    float fd = float.MaxValue, sd = float.MaxValue;
                    for (int j = 0; j < segs.Length; j++)
                    {
                        var ab = segs[j].B - segs[j].A;
                        // u is the point's projection along the segment, clamped to its ends, so d
                        // is the distance to the segment itself.
                        float u = Mathf.Clamp01(Vector3.Dot(rv[i] - segs[j].A, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                        float d = (rv[i] - (segs[j].A + ab * u)).magnitude;
                        // Keeps the nearest and second-nearest segments, shifting the old nearest
                        // down when a closer one appears.
                        if (d < fd) { second = first; sd = fd; first = j; fd = d; }
                        else if (d < sd) { second = j; sd = d; }
                    }
                    int ib0 = map[segs[first].Bone];
                    int ib1 = second >= 0 ? map[segs[second].Bone] : ib0;
                    // The second bone gets up to half the weight, fading to zero when it is 5 cm
                    // farther than the first. With fd = 0.02 and sd = 0.03: f = 0.5 × (1 − 0.2) =
                    // 0.4.
                    float f = ib1 == ib0 ? 0f : 0.5f * Mathf.Clamp01(1f - (sd - fd) / 0.05f);
                    vw[i] = new BoneWeight { boneIndex0 = ib0, weight0 = 1f - f, boneIndex1 = Mathf.Max(0, ib1), weight1 = f };
                }
            }

            // Bind poses taken in the current pose. Vertices expressed in the holder's space then
            // stay where they are until the bones move.
            var binds = new Matrix4x4[boneList.Length];
            for (int i = 0; i < boneList.Length; i++)
                binds[i] = boneList[i] != null ? boneList[i].worldToLocalMatrix * t.localToWorldMatrix : Matrix4x4.identity;
            // Vertices move from world space into the holder's local space, which the bind poses
            // expect.
            for (int i = 0; i < rv.Count; i++) rv[i] = t.InverseTransformPoint(rv[i]);

            var mesh = new Mesh { name = "lad_bark_veins" };
            // MarkDynamic suits meshes updated often. Beat rewrites this mesh's colours
            // repeatedly.
            mesh.MarkDynamic();
            mesh.SetVertices(rv); mesh.SetUVs(0, ruv);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(rt.GetRange(0, crack), 0);
            mesh.SetTriangles(rt.GetRange(crack, rt.Count - crack), 1);
            mesh.boneWeights = vw; mesh.bindposes = binds;
            var colours = new Color32[rv.Count];
            for (int i = 0; i < colours.Length; i++) colours[i] = new Color32(190, 190, 190, 255);
            mesh.colors32 = colours;
            mesh.RecalculateBounds();

            var renderer = holder.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = boneList;
            renderer.rootBone = bones[Hips];
            // Bone4 lets up to four weights act on each vertex, as Blend produces.
            renderer.quality = SkinQuality.Bone4;
            renderer.sharedMaterials = new[] { CrackMaterial(), RuneMaterial() };
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // generous local bounds, so the skinned veins are not culled as he moves
            float scale = Mathf.Max(1e-4f, bones[Hips].lossyScale.x);
            // A 4-unit cube in world terms: at a hips scale of 0.01 the local size is 400.
            renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * (4f / scale));
            pieces.Add(holder);
            this.meshes.Add(mesh);
            // Rd is copied because the static list is cleared by the next build.
            dists.Add(rd.ToArray());
            this.colours.Add(colours);
            Plugin.Log("Honeyed bark: veins skinned to " + (torso
                ? "his nearest bones (body weights unreadable)" : "his body's own weights")
                + ", " + rv.Count + " points.");
        }

        // each vein point rides its nearest triangle of his body: its barycentric
        // weights there and a lift along the skin's normal
        private int[] rideTri;
        /// <summary>
        /// State for the riding vein path, filled by MakeRiding and read each frame by Ride.
        /// rideCount is the vertex count the body had when the veins were laid.
        /// </summary>
        private Vector3[] rideBary;
        private float[] rideLift;
        private Vector3[] rideVerts;
        private SkinnedMeshRenderer ride;
        private int rideWay;
        private int[] allTCopy;
        private int rideCount;
        private Mesh rideMesh;
        private MeshRenderer rideRenderer;
        private static Mesh rideBaked;
        private static readonly List<Vector3> rideV = new List<Vector3>();
        private static readonly List<Vector3> rideN = new List<Vector3>();
        private static readonly List<int> tris0 = new List<int>();
        private static readonly List<int> tris1 = new List<int>();

        /// <summary>
        /// Binds each vein point to its nearest body triangle with barycentric weights and a signed
        /// lift along the interpolated normal. It then builds a plain mesh whose vertices Ride
        /// rewrites each frame.
        /// </summary>
        private void MakeRiding(int crackTris)
        {
            int n = rv.Count;
            rideTri = new int[n]; rideBary = new Vector3[n]; rideLift = new float[n];
            for (int i = 0; i < n; i++)
            {
                int bestTri = 0; float bestD = float.MaxValue; var k = new Vector3(1, 0, 0);
                for (int j = 0; j + 2 < allT.Count; j += 3)
                {
                    var w = Closest(rv[i], allV[allT[j]], allV[allT[j + 1]], allV[allT[j + 2]], out float d);
                    if (d < bestD) { bestD = d; bestTri = j; k = w; }
                }
                rideTri[i] = bestTri; rideBary[i] = k;
                int a = allT[bestTri], b = allT[bestTri + 1], c = allT[bestTri + 2];
                var contact = allV[a] * k.x + allV[b] * k.y + allV[c] * k.z;
                var face = (allN[a] * k.x + allN[b] * k.y + allN[c] * k.z).normalized;
                // BestD is a squared distance, so the square root is the real gap. A point 3 mm
                // off still gets the 5.6 mm minimum lift.
                float off = Mathf.Max(0.0056f, Mathf.Sqrt(bestD));
                // The sign keeps a point on the same side of the skin as it was laid: outward
                // positive, inward negative.
                rideLift[i] = Vector3.Dot(rv[i] - contact, face) >= 0f ? off : -off;
            }
            ride = skinSource;
            rideWay = wayUsed;
            // Ride refuses to move the veins when a later bake's vertex count differs from this
            // one.
            rideCount = allV.Count;
            tris0.Clear(); tris1.Clear();
            // Rt is split at crackTris into the vein and rune submeshes.
            for (int i = 0; i < rt.Count; i++) (i < crackTris ? tris0 : tris1).Add(rt[i]);
            rideVerts = new Vector3[n];
            // The holder sits at the visual's origin with identity local transform, so coordinates
            // local to the visual are the mesh's own.
            for (int i = 0; i < n; i++) rideVerts[i] = visual.InverseTransformPoint(rv[i]);

            var holder = new GameObject("lad_bark_veins");
            holder.transform.SetParent(visual, false);
            rideMesh = new Mesh { name = "lad_bark_veins" };
            rideMesh.MarkDynamic();
            rideMesh.vertices = rideVerts;
            rideMesh.SetUVs(0, ruv);
            rideMesh.subMeshCount = 2;
            rideMesh.SetTriangles(tris0, 0);
            rideMesh.SetTriangles(tris1, 1); // one mesh: one draw, one visibility, one colours array
            var colours = new Color32[n];
            for (int i = 0; i < n; i++) colours[i] = new Color32(190, 190, 190, 255);
            rideMesh.colors32 = colours;
            rideMesh.RecalculateBounds();
            holder.AddComponent<MeshFilter>().sharedMesh = rideMesh;
            rideRenderer = holder.AddComponent<MeshRenderer>();
            rideRenderer.sharedMaterials = new[] { CrackMaterial(), RuneMaterial() };
            rideRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rideRenderer.receiveShadows = false;
            pieces.Add(holder);
            meshes.Add(rideMesh);
            dists.Add(rd.ToArray());
            this.colours.Add(colours);
            Plugin.Log("Honeyed bark: veins ride his skin as the game bends it (" + n + " points).");
        }

        /// <summary>
        /// Bakes his body again, rebuilds each vein point from its triangle's new corners and
        /// normals plus its lift, and uploads the vertices. It returns without change when nothing
        /// is riding or the mesh's vertex count has changed.
        /// </summary>
        private void Ride()
        {
            if (ride == null || rideMesh == null) return;
            if (rideBaked == null) rideBaked = new Mesh();
            ride.BakeMesh(rideBaked);
            rideBaked.GetVertices(rideV);
            rideBaked.GetNormals(rideN);
            if (rideV.Count != rideCount || rideN.Count != rideCount) return; // his skin no longer matches the one the veins were laid on
            // Maps the bake through the same placing way as at build time, then into the visual's
            // local space.
            var local = visual.worldToLocalMatrix * Way(ride.transform, rideWay);
            for (int i = 0; i < rideVerts.Length; i++)
            {
                int t = rideTri[i];
                int a = allTCopy[t], b = allTCopy[t + 1], c = allTCopy[t + 2];
                var k = rideBary[i];
                var p = rideV[a] * k.x + rideV[b] * k.y + rideV[c] * k.z;
                var nn = (rideN[a] * k.x + rideN[b] * k.y + rideN[c] * k.z).normalized;
                // The normal is renormalised after the matrix so a scaled visual does not stretch
                // the lift.
                rideVerts[i] = local.MultiplyPoint3x4(p) + local.MultiplyVector(nn).normalized * rideLift[i];
            }
            rideMesh.vertices = rideVerts;
            rideMesh.RecalculateBounds();
        }

        /// <summary>
        /// Returns the barycentric weights of the point of triangle abc nearest to p, and its
        /// squared distance in d. It tests the corner regions, then the edge regions, then the
        /// interior.
        /// </summary>
        private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out float d)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            Vector3 r;
            // P lies beyond corner a on both edges, so a itself is nearest: weights (1, 0, 0).
            if (d1 <= 0f && d2 <= 0f) r = new Vector3(1, 0, 0);
            else
            {
                var bp = p - b;
                float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
                var cp = p - c;
                float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
                float vc = d1 * d4 - d3 * d2;
                float vb = d5 * d2 - d1 * d6;
                float va = d3 * d6 - d5 * d4;
                if (d3 >= 0f && d4 <= d3) r = new Vector3(0, 1, 0);
                else if (d6 >= 0f && d5 <= d6) r = new Vector3(0, 0, 1);
                else if (vc <= 0f && d1 >= 0f && d3 <= 0f) { float v = d1 / (d1 - d3); r = new Vector3(1 - v, v, 0); }
                else if (vb <= 0f && d2 >= 0f && d6 <= 0f) { float w = d2 / (d2 - d6); r = new Vector3(1 - w, 0, w); }
                else if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) { float w = (d4 - d3) / (d4 - d3 + (d5 - d6)); r = new Vector3(0, 1 - w, w); }
                else { float den = 1f / (va + vb + vc); float v = vb * den, w = vc * den; r = new Vector3(1 - v - w, v, w); }
            }
            // The nearest point is rebuilt from the weights. With r = (0.5, 0.5, 0) it is the
            // midpoint of ab.
            var q = a * r.x + b * r.y + c * r.z;
            d = (p - q).sqrMagnitude;
            return r;
        }

        /// <summary>
        /// Scratch bone-to-weight map, shared and cleared at each Blend call.
        /// </summary>
        private static readonly Dictionary<int, float> mix = new Dictionary<int, float>();

        /// <summary>
        /// Mixes three vertices' bone weights by barycentric weights, keeps the four heaviest bones
        /// and renormalises. For k = (0.5, 0.5, 0), with a on bone 3 (1.0) and b on bone 3 (0.6)
        /// and bone 4 (0.4), the result is bone 3 at 0.8 and bone 4 at 0.2.
        /// </summary>
        private static BoneWeight Blend(BoneWeight a, BoneWeight b, BoneWeight c, Vector3 k)
        {
            void add(int bone, float w) { if (w <= 0f) return; mix.TryGetValue(bone, out var at); mix[bone] = at + w; }
            mix.Clear();
            foreach (var (w, f) in new[] { (a, k.x), (b, k.y), (c, k.z) })
            {
                add(w.boneIndex0, w.weight0 * f); add(w.boneIndex1, w.weight1 * f);
                add(w.boneIndex2, w.weight2 * f); add(w.boneIndex3, w.weight3 * f);
            }
            // Insertion into four sorted slots, heaviest first. Unused slots stay bone 0 with
            // weight 0.
            var top = new int[4]; var tw = new float[4];
            foreach (var kv in mix)
                for (int j = 0; j < 4; j++) if (kv.Value > tw[j]) { for (int q = 3; q > j; q--) { tw[q] = tw[q - 1]; top[q] = top[q - 1]; } tw[j] = kv.Value; top[j] = kv.Key; break; }
            // The sum is clamped so four empty slots do not divide by zero.
            float sum = Mathf.Max(1e-6f, tw[0] + tw[1] + tw[2] + tw[3]);
            return new BoneWeight { boneIndex0 = top[0], weight0 = tw[0] / sum, boneIndex1 = top[1], weight1 = tw[1] / sum,
                boneIndex2 = top[2], weight2 = tw[2] / sum, boneIndex3 = top[3], weight3 = tw[3] / sum };
        }

        /// <summary>
        /// Adds the point light and the ember emitter as children of the chest bone, so both follow
        /// it without per-frame work.
        /// </summary>
        private void MakeRune(Vector3 heart, Vector3 n)
        {
            // the glow and the embers hang on his chest bone
            var parent = bones[Chest];
            var glowObj = new GameObject("lad_bark_glow");
            glowObj.transform.SetParent(parent, false);
            // World position is set after parenting. The light sits 8 cm out from the skin along
            // the normal.
            glowObj.transform.position = heart + n * 0.08f;
            glow = glowObj.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.55f, 0.18f);
            glow.range = 0.7f;
            glow.intensity = 0.4f;
            glow.shadows = LightShadows.None;
            pieces.Add(glowObj);

            var emberObject = new GameObject("lad_bark_embers");
            emberObject.transform.SetParent(parent, false);
            emberObject.transform.position = heart + n * 0.005f;
            emberObject.transform.rotation = Quaternion.LookRotation(n, Vector3.ProjectOnPlane(Vector3.up, n));
            embers = emberObject.AddComponent<ParticleSystem>();
            // A new system may already be playing. It is stopped and cleared so the settings below
            // take effect before Play starts it again.
            embers.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = embers.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.03f, 0.12f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.006f, 0.012f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.55f, 0.15f), new Color(1f, 0.85f, 0.45f));
            // A small negative gravity makes the embers drift upward.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.03f);
            main.maxParticles = 12;
            // World space leaves emitted embers behind as he moves instead of dragging them along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = embers.emission;
            em.rateOverTime = 3f;
            var shape = embers.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.018f;
            var pr = emberObject.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = DustCloud.PuffMaterial;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            embers.Play();
            pieces.Add(emberObject);
        }

        /// <summary>
        /// Destroys every spawned object and mesh and resets the references. With built false,
        /// LateUpdate rebuilds if the bark is still worn.
        /// </summary>
        private void Clear()
        {
            foreach (var o in pieces) if (o != null) Destroy(o);
            foreach (var m in meshes) if (m != null) Destroy(m);
            foreach (var m in meshesToFree) if (m != null) Destroy(m);
            pieces.Clear(); meshes.Clear(); meshesToFree.Clear(); dists.Clear(); colours.Clear();
            // Nulling ride and rideRenderer stops LateUpdate from calling Ride on destroyed
            // objects.
            glow = null; embers = null; ride = null; rideMesh = null; rideRenderer = null; built = false;
        }

        private void OnDestroy() => Clear();

        // the two materials the strips share across every wearer
        private static Material crack, rune;

        // the veins: a profile texture across the strip on the line material
        private static Material CrackMaterial()
        {
            // Made once and kept for the whole session. Clear never destroys these.
            if (crack == null)
            {
                var tex = new Texture2D(64, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                tex.SetPixels(BarkHeartArt.Profile(64));
                tex.Apply(false);
                // Queue 3100 draws after the rune's 3090, so the veins lie over it.
                crack = new Material(Combat.LineMaterial) { mainTexture = tex, color = Color.white, renderQueue = 3100 };
            }
            return crack;
        }

        // the rune: its own mipmapped texture on the line material
        private static Material RuneMaterial()
        {
            if (rune == null)
            {
                var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
                tex.SetPixels(BarkHeartArt.RunePixels(128));
                tex.Apply(true);
                // Mipmaps with trilinear filtering suit the rune seen from a distance.
                rune = new Material(Combat.LineMaterial) { mainTexture = tex, color = Color.white, renderQueue = 3090 };
            }
            return rune;
        }

        // -------------------------------------------------------------
        // Wiring: the bark item's worn state reaches every player's body.

        private static float nextTick;

        // the local player's worn state is written to his ZDO; every player's
        // flag then turns his effect on or off.
        public static void Tick(Player local)
        {
            // NextTick is static, so the half-second throttle is shared by all callers.
            if (Time.time < nextTick || Plugin.Headless) return;
            nextTick = Time.time + 0.5f;

            var zo = KvasirDisguise.nview(local);
            if (zo != null && zo.IsValid())
            {
                int want = KvasirBark.Equipped(local) != null ? 1 : 0;
                // The ZDO is written only when the value differs, so an unchanged state does not
                // produce a write every tick.
                if (zo.GetZDO().GetInt(WornKey, 0) != want) zo.GetZDO().Set(WornKey, want);
            }
            foreach (var player in Player.GetAllPlayers())
            {
                var pz = KvasirDisguise.nview(player);
                bool worn = pz != null && pz.IsValid() && pz.GetZDO().GetInt(WornKey, 0) == 1;
                var fx = player.GetComponent<BarkHeartFx>();
                // Components are created only for wearers. An existing one is always told, so it
                // can clear itself when the flag drops.
                if (worn || fx != null) (fx != null ? fx : Of(player)).Worn = worn;
            }
        }

        // the character preview gets the effect too, two frames after it is set up
        [HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
        private static class FejdStartup_SetupCharacterPreview_Patch
        {
            private static readonly AccessTools.FieldRef<FejdStartup, GameObject> instance =
                AccessTools.FieldRefAccess<FejdStartup, GameObject>("m_playerInstance");

            /// <summary>
            /// Runs after the game sets up the menu's preview character, and only when not
            /// headless.
            /// </summary>
            private static void Postfix(FejdStartup __instance)
            {
                if (Plugin.Headless) return;
                var preview = instance(__instance);
                if (preview != null && preview.TryGetComponent<Player>(out var p))
                    __instance.StartCoroutine(Dress(p));
            }

            private static System.Collections.IEnumerator Dress(Player preview)
            {
                // Waits two frames, then turns the effect on for a preview wearing the bark. The
                // coroutine runs on FejdStartup.
                yield return null; yield return null;
                if (preview != null && KvasirBark.Equipped(preview) != null) BarkHeartFx.Of(preview).Worn = true;
            }
        }
    }
}
