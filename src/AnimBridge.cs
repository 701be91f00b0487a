/*
 * Plays full-body clips loaded from embedded binary ".pose" resources on top of a player's normal
 * animation. AnimClip.Get reads and caches a clip. ClipPlayer.Play pushes a layer and fades out
 * the layers already running. Each LateUpdate then samples every layer, shifts the Hips bone by
 * the clip's root offset and turns each mapped bone toward the clip's bone directions, weighted by
 * that layer's fade. While any layer is active, the visual's enabled cloth components are switched
 * off, and they are switched back on and reset when the player empties or is disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Full-body frame animations stored as embedded ".pose" resources: a frame rate, the joint names, a rest
    /// pose and one joint position per joint for every frame. Loaded clips are cached by name.
    /// </summary>
    internal class AnimClip
    {
        /// <summary>
        /// Cache keyed by clip name, shared by every player. A clip that failed to load is stored
        /// as null, so later calls return null without reading the resource again.
        /// </summary>
        private static readonly Dictionary<string, AnimClip> loaded = new Dictionary<string, AnimClip>();

        /// <summary>
        /// Frames per second of the authored data. Layer.Length and the frame cursor in LateUpdate
        /// divide and multiply by it.
        /// </summary>
        public float Fps;
        public string[] Joints;
        /// <summary>
        /// Joint positions of the reference pose, in joint order. LateUpdate subtracts the Hips
        /// entry from the sampled Hips position to get root motion.
        /// </summary>
        public Vector3[] Rest;
        public Vector3[][] Frames;
        /// <summary>
        /// Maps joint name to its slot in Joints, Rest and each frame. A repeated name in the file
        /// keeps the later slot.
        /// </summary>
        public Dictionary<string, int> Index;

        public int FrameCount => Frames.Length;

        public static AnimClip Get(string name)
        {
            // A cached null also returns here, so a missing or malformed resource costs one read
            // attempt only.
            if (loaded.TryGetValue(name, out AnimClip clip)) return clip;
            clip = null;
            try
            {
                // If the resource is absent the stream is null, the BinaryReader constructor
                // throws, and the catch below logs it.
                using (Stream s = typeof(AnimClip).Assembly.GetManifestResourceStream("LoreAccurateDemigods.Anims." + name + ".pose"))
                using (BinaryReader br = new BinaryReader(s))
                {
                    // The four-character tag must match before anything else is read. Otherwise
                    // clip stays null and that null is cached.
                    if (new string(br.ReadChars(4)) == "LADP")
                    {
                        clip = new AnimClip { Fps = br.ReadSingle(), Index = new Dictionary<string, int>() };
                        // Header order after the tag: fps (float), frame count and joint count
                        // (ints), then names, the rest pose and frames. Each name is a length byte
                        // followed by that many chars.
                        int frames = br.ReadInt32();
                        int joints = br.ReadInt32();
                        clip.Joints = new string[joints];
                        for (int i = 0; i < joints; i++)
                        {
                            clip.Joints[i] = new string(br.ReadChars(br.ReadByte()));
                            clip.Index[clip.Joints[i]] = i;
                        }
                        clip.Rest = new Vector3[joints];
                        for (int i = 0; i < joints; i++) clip.Rest[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        clip.Frames = new Vector3[frames][];
                        for (int f = 0; f < frames; f++)
                        {
                            Vector3[] pose = new Vector3[joints];
                            // Frames are stored joint-major within a frame: x, y, z floats for
                            // each joint in Joints order.
                            for (int i = 0; i < joints; i++) pose[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                            clip.Frames[f] = pose;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log("Animation " + name + " could not be loaded: " + e.Message);
                clip = null;
            }
            loaded[name] = clip;
            return clip;
        }
    }

    /// <summary>One clip playing on one character. Layers successive clips with short fades so combos flow.</summary>
    [DefaultExecutionOrder(10002)]
    internal class ClipPlayer : MonoBehaviour
    {
        /// <summary>
        /// Built once on first use and shared by all players. Each rule aims Bone along Bone→Child
        /// and uses SideA−SideB as the second axis that fixes the twist.
        /// </summary>
        private static List<Rule> rules;

        private Player player;
        private Transform visual;
        private Transform hipBone;
        private bool ready;
        private readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        private readonly Dictionary<AnimClip, Resolved[]> resolved = new Dictionary<AnimClip, Resolved[]>();
        private readonly List<Layer> layers = new List<Layer>();
        private readonly List<MagicaCloth2.MagicaCloth> capes = new List<MagicaCloth2.MagicaCloth>();

        private static List<Rule> Rules()
        {
            // AddRule writes into this list, so the list must exist before any AddRule call.
            if (rules != null) return rules;
            rules = new List<Rule>();
            AddRule("Hips", "Spine", "LeftUpLeg", "RightUpLeg");
            AddRule("Spine", "Spine1", "LeftShoulder", "RightShoulder");
            AddRule("Spine1", "Spine2", "LeftShoulder", "RightShoulder");
            AddRule("Spine2", "Neck", "LeftShoulder", "RightShoulder");
            AddRule("Neck", "Head", "LeftShoulder", "RightShoulder");
            AddRule("Head", "HeadTop_End", "LeftShoulder", "RightShoulder");
            foreach (string side in new[] { "Left", "Right" })
            {
                // The shoulder's twist axis runs from the shoulder to the neck. The arm and leg
                // rules use a joint further down the limb instead.
                AddRule(side + "Shoulder", side + "Arm", "Neck", side + "Shoulder");
                AddRule(side + "Arm", side + "ForeArm", side + "Hand", side + "ForeArm");
                AddRule(side + "ForeArm", side + "Hand", side + "HandIndex1", side + "HandPinky1");
                AddRule(side + "Hand", side + "HandMiddle1", side + "HandIndex1", side + "HandPinky1");
                foreach (string digit in new[] { "Thumb", "Index", "Middle", "Ring", "Pinky" })
                    for (int i = 1; i <= 2; i++) AddRule(side + "Hand" + digit + i, side + "Hand" + digit + (i + 1), side + "HandIndex1", side + "HandPinky1");
                AddRule(side + "UpLeg", side + "Leg", side + "Foot", side + "Leg");
                AddRule(side + "Leg", side + "Foot", side + "ToeBase", side + "Foot");
                AddRule(side + "Foot", side + "ToeBase", side + "Leg", side + "Foot");
            }
            return rules;
        }

        // A rule can only be used if the player's rig names that bone too; resolved once per clip.
        private Resolved[] Resolve(AnimClip clip)
        {
            if (resolved.TryGetValue(clip, out Resolved[] cached)) return cached;
            List<Resolved> list = new List<Resolved>();
            foreach (Rule q in Rules())
            {
                // Rule skipped when the clip lacks any of its four joints.
                if (!clip.Index.TryGetValue(q.Bone, out int b) || !clip.Index.TryGetValue(q.Child, out int c) || !clip.Index.TryGetValue(q.SideA, out int sa) || !clip.Index.TryGetValue(q.SideB, out int sb)) continue;
                // Rule also skipped when the player's rig lacks any of the four bones, so partial
                // rigs still animate whatever bones match.
                if (!bones.TryGetValue(q.Bone, out Transform tb) || !bones.TryGetValue(q.Child, out Transform tc) || !bones.TryGetValue(q.SideA, out Transform ta) || !bones.TryGetValue(q.SideB, out Transform ts)) continue;
                list.Add(new Resolved { Bone = tb, Child = tc, SideA = ta, SideB = ts, B = b, C = c, SA = sa, SB = sb });
            }
            cached = list.ToArray();
            // The cache uses the bones table as it was at the clip's first play on this player.
            resolved[clip] = cached;
            return cached;
        }

        public static ClipPlayer Of(Player player)
        {
            ClipPlayer c = player.GetComponent<ClipPlayer>();
            // Reuses the one ClipPlayer on the player, adding it on first request.
            return c != null ? c : player.gameObject.AddComponent<ClipPlayer>();
        }

        // The cloth components are disabled while a clip plays and re-enabled with a reset afterwards.
        private void Cape(bool simulate)
        {
            try
            {
                // false collects and switches off cloth, true restores it. Play calls with false
                // and LateUpdate or OnDisable call with true once no layers remain.
                if (!simulate)
                {
                    // Cloth already held means a clip is running. Collecting again would find the
                    // cloth disabled and record nothing, which would lose the list.
                    if (capes.Count > 0) return;
                    GameObject v = player.GetVisual();
                    if (v == null) return;
                    foreach (MagicaCloth2.MagicaCloth cloth in v.GetComponentsInChildren<MagicaCloth2.MagicaCloth>())
                    {
                        if (cloth.enabled) { cloth.enabled = false; capes.Add(cloth); }
                    }
                    return;
                }
                foreach (MagicaCloth2.MagicaCloth cloth in capes)
                {
                    // Entries destroyed in the meantime are skipped. ResetCloth clears the
                    // simulation state built up before the pause.
                    if (cloth != null) { cloth.enabled = true; cloth.ResetCloth(false); }
                }
                capes.Clear();
            }
            catch (Exception e)
            {
                // On failure the list is dropped, so any cloth already disabled in this call is
                // not re-enabled by this player.
                capes.Clear();
                Plugin.Log("Cape cloth toggle failed: " + e.Message);
            }
        }

        void OnDisable() { Cape(true); }

        private static bool clothLogged;

        // Moves the cloth update after LateUpdate so the cloth reads each frame's borrowed pose.
        public static void ClothAfterPoses()
        {
            try
            {
                // Does nothing unless the cloth manager reports it is playing. The location is
                // logged only on the first call that gets this far or fails.
                if (!MagicaCloth2.MagicaManager.IsPlaying()) return;
                MagicaCloth2.TimeManager.UpdateLocation now = MagicaCloth2.MagicaManager.GetUpdateLocation();
                if (!clothLogged)
                {
                    clothLogged = true;
                    Plugin.Log("Cloth update location was " + now.ToString());
                }
                if (now != MagicaCloth2.TimeManager.UpdateLocation.AfterLateUpdate)
                    MagicaCloth2.MagicaManager.SetUpdateLocation(MagicaCloth2.TimeManager.UpdateLocation.AfterLateUpdate);
            }
            catch (Exception e)
            {
                if (!clothLogged)
                {
                    clothLogged = true;
                    Plugin.Log("Cloth update location not reachable: " + e.Message);
                }
            }
        }

        // The bone table is built lazily against whatever rig is current rather than cached at player spawn.
        private void Prepare()
        {
            // Set before anything else, so Prepare runs once per component even when no visual
            // exists. In that case every later LateUpdate drops its layers.
            ready = true;
            GameObject v = player.GetVisual();
            visual = v != null ? v.transform : null;
            if (visual == null) return;
            Animator animator = v.GetComponentInChildren<Animator>();
            // On a humanoid Animator the search starts at its Hips bone, which keeps matches
            // inside the skeleton. Otherwise the whole visual hierarchy is searched, inactive
            // objects included.
            Transform humanoidRoot = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Hips) : null;
            foreach (Transform t in (humanoidRoot != null ? humanoidRoot : visual).GetComponentsInChildren<Transform>(true))
            {
                // Anything up to the last colon is dropped, e.g. "rig:LeftArm" becomes "LeftArm",
                // so the names match the clip's joint names. With duplicates the first transform
                // found wins.
                string n = t.name.Contains(":") ? t.name.Substring(t.name.LastIndexOf(':') + 1) : t.name;
                if (!bones.ContainsKey(n)) bones[n] = t;
            }
        }

        public bool Playing => layers.Count > 0;

        public void Play(string name, float speed, int from, int to, float fadeIn, float fadeOut, float cancelAfter)
        {
            AnimClip clip = AnimClip.Get(name);
            // Unknown clips and headless runs are ignored silently.
            if (clip == null || Plugin.Headless) return;
            // LateUpdate disables the component once it runs out of layers, so it is enabled again
            // here.
            enabled = true;
            Cape(false);
            foreach (Layer prev in layers)
                if (prev.StopAt < 0f) { prev.StopAt = Time.time; prev.FadeOut = Mathf.Max(fadeIn, 0.05f); }
            layers.Add(new Layer
            {
                Clip = clip, Start = Time.time, Speed = speed,
                From = Mathf.Clamp(from, 0, clip.FrameCount - 1),
                To = Mathf.Clamp(to < 0 ? clip.FrameCount - 1 : to, 1, clip.FrameCount - 1),
                FadeIn = fadeIn, FadeOut = fadeOut, CancelAfter = cancelAfter
            });
        }

        public void Stop(float fade)
        {
            foreach (Layer l in layers)
                if (l.StopAt < 0f) { l.StopAt = Time.time; l.FadeOut = fade; }
        }

        void Awake() { player = GetComponent<Player>(); }

        // Each bone is rotated in world space by the delta between its current direction and the clip's,
        // blended by the layer's fade weight.
        void LateUpdate()
        {
            // With no layers left, the cloth is restored and the component switches itself off
            // until the next Play.
            if (layers.Count == 0) { Cape(true); enabled = false; return; }
            if (!ready) Prepare();
            if (visual == null) { layers.Clear(); return; }
            float now = Time.time;
            bool mine = player == Player.m_localPlayer;
            // Clip data is in the visual's local frame. This rotation turns offsets and directions
            // into world space.
            Quaternion svis = visual.rotation;
            // Layers are applied in list order, so a newer layer rotates bones on top of what the
            // older, fading ones did this frame.
            for (int li = 0; li < layers.Count; li++)
            {
                Layer l = layers[li];
                float age = now - l.Start;
                // A natural end is back-dated to Start + Length. Example: Length 1.0 and age 1.02
                // give StopAt = now − 0.02, so the fade-out counts from the true end.
                if (l.StopAt < 0f && age >= l.Length) l.StopAt = now - Mathf.Max(0f, age - l.Length);
                // Only the owning client checks this. It needs a non-negative CancelAfter, that
                // much time played, and a move direction longer than 0.1.
                if (mine && l.StopAt < 0f && l.CancelAfter >= 0f && age > l.CancelAfter && player.GetMoveDir().sqrMagnitude > 0.01f)
                {
                    // Moving cancels the clip: stop on every client and resume normal locomotion.
                    l.StopAt = now; l.FadeOut = 0.35f; ThorGauntlets.SendStop(player);
                }
                // Example: FadeIn 0.2 and age 0.1 give 0.5. After a stop with FadeOut 0.35, 0.1 s
                // later trail ≈ 0.714. The smaller value, 0.5, goes through SmoothStep and stays
                // 0.5.
                float blend = l.FadeIn > 0f ? UnityEngine.Mathf.Clamp01(age / l.FadeIn) : 1f;
                if (l.StopAt >= 0f)
                {
                    // A zero FadeOut makes trail 0, so the layer is removed at once. li is stepped
                    // back so the next layer is not skipped.
                    float trail = l.FadeOut > 0f ? 1f - (now - l.StopAt) / l.FadeOut : 0f;
                    if (trail <= 0f) { layers.RemoveAt(li--); continue; }
                    blend = UnityEngine.Mathf.Min(blend, trail);
                }
                blend = UnityEngine.Mathf.SmoothStep(0f, 1f, blend);
                AnimClip clip = l.Clip;
                // Example: From 10, Fps 30, Speed 1, age 0.51 gives t = 25.3, so f0 = 25, f1 = 26
                // and k = 0.3. Capping age at Length and t at To holds the last frame during the
                // fade-out.
                float t = UnityEngine.Mathf.Min(l.From + UnityEngine.Mathf.Min(age, l.Length) * clip.Fps * l.Speed, l.To);
                int f0 = UnityEngine.Mathf.FloorToInt(t);
                int f1 = UnityEngine.Mathf.Min(f0 + 1, clip.FrameCount - 1);
                float k = t - f0;

                // Root motion: the clip's hips offset from its rest pose shifts the Hips bone, clamped to a
                // small range and scaled by the fade weight.
                if (hipBone == null) bones.TryGetValue("Hips", out hipBone);
                // Root motion needs a Hips joint in the clip and a Hips bone in the rig. The
                // offset from the rest pose is limited to ±0.25 sideways, −0.30 to +0.1
                // vertically.
                if (clip.Index.TryGetValue("Hips", out int hi) && hipBone != null)
                {
                    Vector3 off = Sample(clip, f0, f1, k, hi) - clip.Rest[hi];
                    off.x = Mathf.Clamp(off.x, -0.25f, 0.25f);
                    off.z = Mathf.Clamp(off.z, -0.25f, 0.25f);
                    off.y = Mathf.Clamp(off.y, -0.30f, 0.1f);
                    hipBone.position += svis * off * blend;
                }
                Resolved[] rs = Resolve(clip);
                Vector3[] A = clip.Frames[f0], B = clip.Frames[f1];
                for (int i = 0; i < rs.Length; i++)
                {
                    Resolved q = rs[i];
                    Transform bt = q.Bone;
                    // The delta blends between the two frames' whole vectors (not per-endpoint), so the lerp
                    // lands on the authored midpoint exactly instead of skewing toward whichever end is longer.
                    Vector3 dt = svis * (Vector3.LerpUnclamped(A[q.C], B[q.C], k) - Vector3.LerpUnclamped(A[q.B], B[q.B], k));
                    Vector3 dn = svis * (Vector3.LerpUnclamped(A[q.SA], B[q.SA], k) - Vector3.LerpUnclamped(A[q.SB], B[q.SB], k));
                    // Degenerate directions are skipped instead of producing a degenerate LookRotation.
                    Vector3 cq = q.Child.position - bt.position;
                    Vector3 sq = q.SideA.position - q.SideB.position;
                    // A zero-length aim vector, either from the clip or from the rig, would leave
                    // LookRotation without a direction.
                    if (dt.sqrMagnitude < 1e-8f || cq.sqrMagnitude < 1e-8f) continue;
                    // A zero cross product means the aim and side vectors are parallel, so the
                    // twist is undefined.
                    if (Vector3.Cross(dt, dn).sqrMagnitude < 1e-8f || Vector3.Cross(cq, sq).sqrMagnitude < 1e-8f) continue;
                    // rot turns the rig's current aim/side frame into the clip's. Slerping from
                    // the current rotation by blend applies that fully at weight 1 and not at all
                    // at 0.
                    Quaternion rot = Quaternion.LookRotation(dt, dn) * Quaternion.Inverse(Quaternion.LookRotation(cq, sq));
                    bt.rotation = Quaternion.Slerp(bt.rotation, rot * bt.rotation, blend);
                }
            }
        }

        private static Vector3 Sample(AnimClip clip, int f0, int f1, float k, int joint)
        {
            // Vector3.Lerp clamps k to 0..1.
            return Vector3.Lerp(clip.Frames[f0][joint], clip.Frames[f1][joint], k);
        }

        private struct Rule { public string Bone, Child, SideA, SideB; }
        private struct Resolved { public Transform Bone, Child, SideA, SideB; public int B, C, SA, SB; }

        private class Layer
        {
            public AnimClip Clip;
            public float Start, Speed, From, To, FadeIn, FadeOut;
            /// <summary>
            /// Playback seconds from From to To. Example: From 0, To 60, Fps 30, Speed 2 gives 1 s.
            /// </summary>
            public float Length { get { return (To - From) / (Clip.Fps * Speed); } }
            /// <summary>
            /// Negative StopAt means still playing. A value of 0 or more is the time the fade-out
            /// began.
            /// </summary>
            public float StopAt = -1f;
            /// <summary>
            /// Negative CancelAfter means movement never cancels the clip.
            /// </summary>
            public float CancelAfter = -1f;
        }

        internal static void AddRule(string bone, string child, string sideA, string sideB)
        {
            // Called from Rules after the list exists.
            rules.Add(new Rule { Bone = bone, Child = child, SideA = sideA, SideB = sideB });
        }
    }
}
