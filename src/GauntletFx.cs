/*
 * Attaches to a player and, while Worn is true, builds plate meshes on the elbow, wrist and finger
 * bones of each hand. It hides the hand and forearm armour by rebinding skinned bones to
 * zero-scaled folds, and lights rune glows while the sibling ThorStormFx is charged or its beam is
 * pouring. Play starts a move: the blink clap schedules ClapBurst and is posed in LateUpdate,
 * while punches hand the arms to ClipPlayer, run PunchFx as a coroutine and plan a leg step that
 * LateUpdate poses through Step. The plate materials are static and built once, and Clear removes
 * the plates and restores the armour.
 */
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using NorseDemigods;
using UnityEngine;
using UnityEngine.Rendering;
using Resources = NorseDemigods.Resources;

namespace LoreAccurateDemigods
{
    /// <summary>Jarngreipr gauntlet plates, rune glow and punch and clap effects on a player.</summary>
    [DefaultExecutionOrder(10004)]
    internal partial class GauntletFx : MonoBehaviour
    {
        private Player player;
        private Animator animator;
        private Transform visual;

        /// <summary>
        /// Returns the player's existing component or adds one, so repeated calls share one
        /// instance and its state.
        /// </summary>
        public static GauntletFx Of(Player player)
        {
            GauntletFx fx = player.GetComponent<GauntletFx>();
            return fx != null ? fx : player.gameObject.AddComponent<GauntletFx>();
        }

        /// <summary>
        /// Static and shared by every instance and by the drop model; Materials fills them once,
        /// using steel being non-null as the built flag.
        /// </summary>
        private static Material steel, edge, gold, band, medal, bandGlow, medalGlow;
        /// <summary>
        /// Every plate object made by Build; Update takes a destroyed first entry as the sign that
        /// the bones it hung from are gone.
        /// </summary>
        private readonly List<GameObject> plates = new List<GameObject>();
        /// <summary>
        /// Each glow renderer gets one light added to its object, so these two lists are switched
        /// together by SetLit.
        /// </summary>
        private readonly List<Renderer> glows = new List<Renderer>();
        private readonly List<Light> lights = new List<Light>();
        private ThorStormFx storm;
        private bool worn;
        private float nextTrim;
        private bool lit;
        /// <summary>
        /// Current move kind read by LateUpdate; 0 means no move is posed.
        /// </summary>
        private int move;
        /// <summary>
        /// Starts far in the past so the one-second move window in Update is already closed before
        /// the first Play.
        /// </summary>
        private float moveStart = -10f;
        private bool stepping, stepRight, stepRecorded;
        private float stepStart, stepEnd, stepHold;
        private ThorGauntlets.Blow stepBlow;
        private Vector3 stepFrom, stepTo, planted, rearTo, stepFlat, stepSide;
        /// <summary>
        /// Last posed foot targets, index 0 left and 1 right; a step that follows another starts
        /// from these instead of the live bones.
        /// </summary>
        private readonly Vector3[] lastFoot = new Vector3[2];
        private bool lastValid;
        private Transform rightArm, rightForeArm, rightHand, leftArm, leftForeArm, leftHand;
        private Transform rightUpLeg, rightLeg, rightFoot, leftUpLeg, leftLeg, leftFoot, chest;
        /// <summary>
        /// Bone arrays each skinned renderer had before trimming; also marks renderers already
        /// handled, so TrimArmour rebinds each one only once.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer, Transform[]> originalBones = new Dictionary<SkinnedMeshRenderer, Transform[]>();
        /// <summary>
        /// Four zero-scale folds: 0 left and 1 right on the forearms for non-body renderers, 2 left
        /// and 3 right at the hands for the body renderer.
        /// </summary>
        private Transform[] collapse;

        public bool Worn
        {
            get { return worn; }
            // Building or clearing happens only on a change, so setting the same value twice does
            // nothing.
            set { if (value == worn) return; worn = value; if (worn) Build(); else Clear(); }
        }

        private void Awake()
        {
            player = GetComponent<Player>();
            GameObject v = player.GetVisual();
            visual = v != null ? v.transform : null;
            animator = v != null ? v.GetComponentInChildren<Animator>() : null;
            // Bone lookups need a humanoid rig; otherwise every bone field stays null and the step
            // and arm posing return early.
            if (animator != null && animator.isHuman)
            {
                rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                rightForeArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
                leftArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                leftForeArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
                rightUpLeg = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                rightLeg = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
                leftUpLeg = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                leftLeg = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                // Falls back to the spine when the rig has no chest bone.
                chest = animator.GetBoneTransform(HumanBodyBones.Chest) ?? animator.GetBoneTransform(HumanBodyBones.Spine);
            }
        }

        /// <summary>Play a wind-up move: 1 blink clap, 2 pylon clap, 3 right punch, 4 left punch, 5 recall.</summary>
        public void Play(int kind)
        {
            move = kind;
            moveStart = Time.time;
            if (kind == 1)
            {
                RuneSound.Play(Resources.SfxWoosh4, transform.position, 0.8f, 1.1f, 25f);
                // ClapBurst fires at 0.75 s, the moment LateUpdate's clap blend brings the fists
                // together.
                Invoke("ClapBurst", 0.75f);
            }
            else if (kind == 2)
            {
                RuneSound.Play(Resources.SfxWoosh5, transform.position, 0.8f, 1.2f, 25f);
            }
            else if (kind == 3 || kind == 4)
            {
                ThorGauntlets.Blow blow = kind == 3 ? ThorGauntlets.Right : ThorGauntlets.Left;
                ClipPlayer.Of(player).Play(blow.Clip, blow.Speed, blow.From, blow.To, 0.18f, 0.3f, blow.Hit + 0.2f);
                StartCoroutine(PunchFx(kind == 3, blow.Hit));
                PlanStep(blow);
                // Punches are posed by the clip and the step rather than LateUpdate's arm code, so
                // the move is cleared at once.
                move = 0;
            }
            else if (kind == 5)
            {
                move = 0;
                if (stepping)
                    stepHold = Mathf.Min(stepHold, Time.time);
                // Compared as plain references: remote players' clips are stopped here, while the
                // local player's clip is left running.
                if ((object)player != (object)Player.m_localPlayer)
                    ClipPlayer.Of(player).Stop(0.2f);
            }
        }

        /// <summary>Plan the on-beat step for a punch.</summary>
        private void PlanStep(ThorGauntlets.Blow blow)
        {
            // Without leg bones no step is planned, so stepping stays false and LateUpdate never
            // calls Step.
            if (rightUpLeg == null || leftUpLeg == null)
                return;
            // Carry over whether a step was already running.
            lastValid = stepping;
            stepping = true;
            stepRecorded = false;
            stepBlow = blow;
            stepRight = blow.StepRight;
            // The lunge begins 0.33 s before the hit, or at once if the hit is sooner, and lands
            // 0.02 s after it; Hit 0.5 gives start +0.17 s and end +0.52 s. The legs are then held
            // until the blow's Length.
            stepStart = Time.time + Mathf.Max(0f, blow.Hit - 0.33f);
            stepEnd = Time.time + blow.Hit + 0.02f;
            stepHold = Time.time + blow.Length;
        }

        /// <summary>Pose the step: the lead foot lunges into the blow, the rear foot follows it, then both go back to the clip.</summary>
        private void Step(Vector3 up, Vector3 fwd, Vector3 right)
        {
            // After the hold the legs are handed back to the clip over 0.25 s.
            float w = 1f - Mathf.Clamp01((Time.time - stepHold) / 0.25f);
            // Once the 0.25 s fade-out ends, stepping clears and the feet are left to the clip.
            if (w <= 0f) { stepping = false; return; }
            int lead = stepRight ? 1 : 0;
            // Start points and directions are captured once, on the first frame at or after
            // stepStart, and stay fixed for the rest of the step.
            if (!stepRecorded && Time.time >= stepStart)
            {
                stepRecorded = true;
                stepFlat = Vector3.ProjectOnPlane(fwd, up).normalized;
                stepSide = Vector3.ProjectOnPlane(right, up).normalized;
                // A step that follows another starts where that one left the feet.
                stepFrom = lastValid ? lastFoot[lead] : (stepRight ? rightFoot : leftFoot).position;
                planted = lastValid ? lastFoot[1 - lead] : (stepRight ? leftFoot : rightFoot).position;
                // The lead foot lands 0.35 m past where Carry takes the body; the rear foot is
                // dragged after it until 0.2 s past the landing and covers 80% of the way.
                stepTo = stepFrom + stepFlat * (stepBlow.Travel + 0.35f);
                rearTo = planted + stepFlat * (stepBlow.Travel * 0.8f);
            }
            // Until the step starts, a running combo holds the feet where the last step left them.
            if (!stepRecorded && !lastValid) return;
            if (stepRecorded)
            {
                // k runs 0 to 1 over the lunge, and r runs over the lunge plus 0.2 s so the rear
                // foot trails. The sine lifts the lead foot 0.12 m and the rear 0.05 m at mid-arc,
                // and is zero at both ends.
                float k = Mathf.Clamp01((Time.time - stepStart) / (stepEnd - stepStart));
                float r = Mathf.Clamp01((Time.time - stepStart) / (stepEnd + 0.2f - stepStart));
                lastFoot[lead] = Vector3.Lerp(stepFrom, stepTo, Mathf.SmoothStep(0f, 1f, k)) + up * (0.12f * Mathf.Sin(k * Mathf.PI));
                lastFoot[1 - lead] = Vector3.Lerp(planted, rearTo, Mathf.SmoothStep(0f, 1f, r)) + up * (0.05f * Mathf.Sin(r * Mathf.PI));
            }
            // Knees bend forward and a little out.
            PoseMath.Reach(leftUpLeg, leftLeg, leftFoot, lastFoot[0], leftUpLeg.position + stepFlat - stepSide * 0.2f, stepFlat, w);
            PoseMath.Reach(rightUpLeg, rightLeg, rightFoot, lastFoot[1], rightUpLeg.position + stepFlat + stepSide * 0.2f, stepFlat, w);
        }

        /// <summary>
        /// Times everything from the blow's hit: a woosh 0.22 s before it, then sounds, sparks,
        /// burst, rings, flash and shake at the hit. With a hit under 0.22 s the first wait is
        /// zero, so both waits still add up to the hit.
        /// </summary>
        private System.Collections.IEnumerator PunchFx(bool heavy, float hit)
        {
            yield return new WaitForSeconds(Mathf.Max(0f, hit - 0.22f));
            RuneSound.Play(heavy ? Resources.SfxWoosh4 : Resources.SfxWoosh5, transform.position, 0.9f, heavy ? 0.75f : 1f, 25f);
            yield return new WaitForSeconds(Mathf.Min(0.22f, hit));
            Transform struck = heavy ? rightHand : leftHand;
            // Effects sit 0.15 m in front of the striking hand, or ahead of chest height when the
            // rig has no hand bone.
            Vector3 where = struck != null ? struck.position + transform.forward * 0.15f : transform.position + Vector3.up * 1.3f + transform.forward;
            Vector3 dir = transform.forward;
            RuneSound.Play(Resources.SfxImpact2, where, heavy ? 0.48f : 0.38f, heavy ? 0.75f : 0.95f, 45f);
            GameObject hitfx = Helper.SpawnGameObject(heavy ? "sfx_club_hit" : "sfx_unarmed_hit", where, Quaternion.identity);
            ZSFX fxsfx = hitfx != null ? hitfx.GetComponentInChildren<ZSFX>() : null;
            // Halves the volume of the spawned hit sound when the prefab carries a ZSFX.
            if (fxsfx != null) fxsfx.SetVolumeModifier(0.5f);
            RuneSound.Play(Resources.SfxThunderImpact, where, heavy ? 0.22f : 0.1f, heavy ? 1.3f : 1.6f, 50f);
            ThorMjolnirFx.Spark(where, heavy ? 0.75f : 0.5f);
            ThorMjolnirFx.Spark(where + dir * 0.5f, heavy ? 0.5f : 0.35f);
            ImpactBurst.Spawn(where, dir, heavy ? 14 : 9, heavy ? 1.3f : 0.9f);
            int rings = heavy ? 3 : 2;
            // Heavy punches get three rings and light ones two. The third argument grows by 0.05
            // per ring and the fourth shrinks by 12% each, e.g. 1.1, 0.968 and 0.836 for heavy.
            for (int i = 0; i < rings; i++)
                AirRing.Spawn(where, dir, i * 0.05f, (heavy ? 1.1f : 0.85f) * (1f - i * 0.12f), 1f);
            if (heavy) { Flash.Spawn(where, 9f, 10f, 0.3f); CameraShake.Add(where, 20f, 0.6f); }
            else { Flash.Spawn(where, 5f, 6f, 0.2f); CameraShake.Add(where, 14f, 0.35f); }
        }

        /// <summary>The two claps meet just off the fists - the shockwave is born between the hands.</summary>
        private void ClapBurst()
        {
            // Runs after an Invoke delay, so the player may be gone by then.
            if (player == null) return;
            Vector3 dir = transform.forward;
            Vector3 at = player.GetCenterPoint() + Vector3.up * 0.3f + dir * 0.6f;
            RuneSound.Play(Resources.SfxHeavyImpact, at, 1f, 0.9f, 50f);
            RuneSound.Play(Resources.SfxThunderImpact, at, 0.7f, 1.3f, 60f);
            CameraShake.Add(at, 25f, 0.7f);
            ThorMjolnirFx.Spark(at, 0.6f);
            // Rings expanding forward.
            for (int i = 0; i < 7; i++)
                AirRing.Spawn(at, dir, i * 0.05f, 1f, 1f);
            // Three dust clouds along the facing at 2, 4 and 6 m, with the second argument 1.5, 2
            // and 2.5.
            for (int i = 1; i <= 3; i++)
                DustCloud.Spawn(player.transform.position + dir * (2f * i), 1f + 0.5f * i);
            Flash.Spawn(at, 7f, 10f, 0.35f);
        }

        private void Build()
        {
            // Clears first, so a rebuild never stacks plates or trims.
            Clear();
            // Headless runs and non-humanoid rigs get no plates, though worn stays true.
            if (animator == null || !animator.isHuman || Plugin.Headless) return;
            Materials();
            // Both wrists, mirrored.
            foreach (bool left in new bool[] { true, false })
            {
                Transform elbow = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
                Transform wrist = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
                // Fifteen finger bones per hand, read by walking HumanBodyBones from the thumb's
                // proximal joint through Unity's consecutive three joints per finger.
                Transform[] fingers = new Transform[15];
                HumanBodyBones first = left ? HumanBodyBones.LeftThumbProximal : HumanBodyBones.RightThumbProximal;
                Vector3[] tips = new Vector3[15];
                bool ok = elbow != null && wrist != null;
                for (int i = 0; i < 15 && ok; i++)
                {
                    fingers[i] = animator.GetBoneTransform(first + i);
                    ok = fingers[i] != null;
                    if (ok) tips[i] = fingers[i].position;
                }
                // A hand missing any of these bones gets no plates; the other hand is still built.
                if (!ok) continue;
                foreach (GauntletArt.Piece piece in GauntletArt.Plan(elbow.position, wrist.position, tips))
                {
                    // Piece.Bone 0 hangs on the elbow and takes the band material, 1 on the wrist,
                    // and 2 upward on finger bones 0 to 14.
                    Transform bone = piece.Bone == 0 ? elbow : piece.Bone == 1 ? wrist : fingers[piece.Bone - 2];
                    bool isBand = piece.Bone == 0;
                    Place(piece, piece.Mesh, bone, isBand ? band : medal, null);
                    if (piece.Glow != null)
                    {
                        // A glow piece becomes a second plate on the same bone with only the glow
                        // material, plus a point light whose range is 1.8 on the band and 1.2
                        // elsewhere.
                        Renderer glowRender = Place(piece, piece.Glow, bone, null, isBand ? bandGlow : medalGlow);
                        glows.Add(glowRender);
                        Light light = glowRender.gameObject.AddComponent<Light>();
                        light.type = LightType.Point;
                        light.color = new Color(0.55f, 0.8f, 1f);
                        light.range = isBand ? 1.8f : 1.2f;
                        light.shadows = LightShadows.None;
                        lights.Add(light);
                    }
                }
            }
            // lit is forced true so SetLit(false) does not return early and really switches the
            // new glows and lights off.
            lit = true;
            SetLit(false);
            // Zero makes the next worn Update trim the armour straight away.
            nextTrim = 0f;
        }

        private Renderer Place(GauntletArt.Piece piece, MjolnirArt.MeshData data, Transform bone, Material engraved, Material glow)
        {
            GameObject plate = Plate(piece, data, engraved, glow);
            // Keeps the world pose, so the plate stays where Plan placed it and then follows the
            // bone.
            plate.transform.SetParent(bone, true);
            plates.Add(plate);
            return plate.GetComponent<MeshRenderer>();
        }

        /// <summary>The drop-model pair of gauntlets.</summary>
        public static GameObject BuildDrop(Transform parent)
        {
            Materials();
            GameObject model = new GameObject("jarngreipr_pair");
            model.transform.SetParent(parent, false);
            // Two mirrored hands, side 1 and -1, with joints laid out in model space rather than
            // read from a rig.
            foreach (float side in new float[] { 1f, -1f })
            {
                // Hand joints: three thumb joints, then three knuckles for each of four fingers.
                Vector3 wrist = new Vector3(side * 0.13f, 0.05f, 0f), elbow = wrist;
                Vector3 hand = wrist + new Vector3(0f, 0f, -0.27f);
                float[] x = { 0.044f, 0.015f, -0.015f, -0.044f };
                Vector3[] tips = new Vector3[15];
                Vector3 thumb = new Vector3(0.6f * side, -0.2f, 0.75f).normalized;
                Vector3 root = wrist + new Vector3(0.05f * side, -0.02f, 0.03f);
                // Thumb joints sit 0, 0.05 and 0.1 m along the thumb direction.
                for (int i = 0; i < 3; i++)
                    tips[i] = root + thumb * (0.05f * i);
                float[] knuckles = { 0f, 0.053f, 0.088f };
                // Finger f, joint j sits at x offset x[f], 0.12 m ahead of the wrist plus 0, 0.053
                // or 0.088 m.
                for (int f = 0; f < 4; f++)
                    for (int j = 0; j < 3; j++)
                        tips[3 + f * 3 + j] = wrist + new Vector3(x[f] * side, 0f, 0.12f + knuckles[j]);
                foreach (GauntletArt.Piece piece in GauntletArt.Plan(hand, elbow, tips))
                {
                    // Parented without keeping the world pose, so each plate's placement is taken
                    // as local to the model.
                    Plate(piece, piece.Mesh, piece.Bone == 0 ? band : medal, null).transform.SetParent(model.transform, false);
                }
            }
            return model;
        }

        /// <summary>A plate object placed by the piece's own frame, one material per used slot.</summary>
        private static GameObject Plate(GauntletArt.Piece piece, MjolnirArt.MeshData data, Material engraved, Material glow)
        {
            Mesh mesh = new Mesh { name = "jarngreipr" };
            mesh.SetVertices(data.Vertices);
            mesh.SetUVs(0, data.Uvs);
            var present = new List<int>();
            // Only non-empty slots of the six become submeshes, so materials follow submesh index,
            // not slot: 0 and 1 steel, 2 gold, 3 edge, 4 glow, 5 engraved. Slots 0, 2 and 5
            // present give submeshes steel, gold, engraved.
            for (int s = 0; s < 6; s++)
                if (data.Triangles[s].Count > 0) present.Add(s);
            mesh.subMeshCount = present.Count;
            Material[] mats = new Material[present.Count];
            for (int i = 0; i < present.Count; i++)
            {
                mesh.SetTriangles(data.Triangles[present[i]], i);
                switch (present[i])
                {
                    case 4: mats[i] = glow; break;
                    case 2: mats[i] = gold; break;
                    case 3: mats[i] = edge; break;
                    case 5: mats[i] = engraved; break;
                    default: mats[i] = steel; break;
                }
            }
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject obj = new GameObject("jarngreipr_plate");
            // LookRotation points the plate's forward along piece.Back, with piece.Up as its up.
            obj.transform.SetPositionAndRotation(piece.Origin, Quaternion.LookRotation(piece.Back, piece.Up));
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer render = obj.AddComponent<MeshRenderer>();
            render.sharedMaterials = mats;
            if (glow != null)
            {
                // Glow plates neither cast nor receive shadows.
                render.shadowCastingMode = ShadowCastingMode.Off;
                render.receiveShadows = false;
            }
            return obj;
        }

        /// <summary>Builds the plate materials shared by both hands, once.</summary>
        private static void Materials()
        {
            if (steel != null) return;
            Material baseMaterial = MjolnirModel.ItemBase;
            // Without the item base material, the first mesh renderer material on the MaceSilver
            // prefab that is not a particle shader is borrowed.
            if (baseMaterial == null)
            {
                GameObject giver = PrefabManager.Instance.GetPrefab("MaceSilver");
                foreach (MeshRenderer render in giver != null ? giver.GetComponentsInChildren<MeshRenderer>(true) : new MeshRenderer[0])
                {
                    if (render.sharedMaterial == null || render.GetComponent<MeshFilter>() == null || render.sharedMaterial.shader.name.Contains("Particle")) continue;
                    baseMaterial = render.sharedMaterial;
                    break;
                }
            }
            steel = MjolnirModel.Shine(MjolnirModel.Lit(baseMaterial, MjolnirModel.Make(GauntletArt.SteelPixels(), 128, 128, TextureWrapMode.Repeat)), 0.8f, 0.6f);
            edge = MjolnirModel.Shine(MjolnirModel.Lit(baseMaterial, MjolnirModel.Make(GauntletArt.EdgePixels(), 128, 128, TextureWrapMode.Repeat)), 0.9f, 0.7f);
            gold = MjolnirModel.Shine(MjolnirModel.Lit(baseMaterial, MjolnirModel.Make(MjolnirArt.GoldPixels(), 64, 64, TextureWrapMode.Repeat)), 0.9f, 0.7f);
            band = MjolnirModel.Shine(MjolnirModel.Lit(baseMaterial, MjolnirModel.Make(GauntletArt.BandEngraved(), 512, 128, TextureWrapMode.Clamp)), 0.8f, 0.6f);
            medal = MjolnirModel.Shine(MjolnirModel.Lit(baseMaterial, MjolnirModel.Make(GauntletArt.MedalEngraved(), 128, 128, TextureWrapMode.Clamp)), 0.85f, 0.65f);
            // A 3055 render queue puts the glow copies of the line material in Unity's transparent
            // range, which starts at 3000.
            bandGlow = new Material(Combat.LineMaterial) { mainTexture = MjolnirModel.Make(GauntletArt.BandGlow(), 512, 128, TextureWrapMode.Clamp), renderQueue = 3055 };
            medalGlow = new Material(Combat.LineMaterial) { mainTexture = MjolnirModel.Make(GauntletArt.MedalGlow(), 128, 128, TextureWrapMode.Clamp), renderQueue = 3055 };
        }

        // ---- charge visuals ----

        /// <summary>Turn the glow plates and their lights on or off together.</summary>
        private void SetLit(bool on)
        {
            // Build depends on this early return by setting lit before calling it.
            if (lit == on) return;
            lit = on;
            foreach (Renderer glow in glows)
                if (glow != null) glow.enabled = on;
            foreach (Light light in lights)
                if (light != null) light.enabled = on;
        }

        private void Clear()
        {
            foreach (GameObject plate in plates)
                if (plate != null) Destroy(plate);
            // Lists are emptied so destroyed entries are never touched again; the armour is
            // restored last.
            plates.Clear();
            glows.Clear();
            lights.Clear();
            RestoreArmour();
        }

        /// <summary>Hide the hands and forearm armour under the gauntlets.</summary>
        /// <remarks>Their skinned bones are bound to zero-scaled folds under the forearms;
        /// the original bone arrays are kept so the change can be undone.</remarks>
        private void TrimArmour()
        {
            if (visual == null || animator == null) return;
            if (collapse == null)
            {
                // Folds are made once and reused until RestoreArmour; even indices are left, odd
                // right, and indices 2 and 3 are moved to the hand.
                collapse = new Transform[4];
                for (int i = 0; i < 4; i++)
                {
                    bool left = i % 2 == 0;
                    Transform fore = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
                    Transform hand = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
                    if (fore == null || hand == null) continue;
                    GameObject made = new GameObject("jarngreipr_fold");
                    made.transform.SetParent(fore, false);
                    if (i >= 2) made.transform.position = hand.position;
                    made.transform.localScale = Vector3.zero;
                    collapse[i] = made.transform;
                }
            }
            foreach (SkinnedMeshRenderer skin in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers already recorded are skipped, so the two-second rerun only handles
                // renderers that appeared since.
                if (skin == null || originalBones.ContainsKey(skin)) continue;
                // On the renderer named body only hand bones are folded, onto the hand folds; on
                // others forearm bones are folded too. A body bone named with Left and Hand maps
                // to 0 + 2 = 2.
                bool trimBody = skin.name == "body";
                Transform[] bones = skin.bones;
                if (bones == null || bones.Length == 0) continue;
                Transform[] next = (Transform[])bones.Clone();
                bool changed = false;
                for (int i = 0; i < next.Length; i++)
                {
                    string name = next[i] != null ? next[i].name : "";
                    if (name.Contains("Hand") || (!trimBody && name.EndsWith("ForeArm")))
                    {
                        Transform fold = collapse[(name.Contains("Left") ? 0 : 1) + (trimBody ? 2 : 0)];
                        if (fold != null) { next[i] = fold; changed = true; }
                    }
                }
                // Recorded even when nothing changed, so the renderer is not scanned again.
                originalBones[skin] = bones;
                if (changed)
                    skin.bones = next;
            }
        }

        private void RestoreArmour()
        {
            foreach (KeyValuePair<SkinnedMeshRenderer, Transform[]> pair in originalBones)
                if (pair.Key != null)
                    pair.Key.bones = pair.Value;
            // Folds are destroyed only after the skins point back at their original bones.
            originalBones.Clear();
            if (collapse != null)
            {
                foreach (Transform fold in collapse)
                    if (fold != null) Destroy(fold.gameObject);
                collapse = null;
            }
        }

        private void Update()
        {
            // Nothing to do when not worn, unless a move started within the last second.
            if (!worn && (move == 0 || Time.time - moveStart > 1f)) return;
            if (worn && Time.time >= nextTrim)
            {
                // Trimming and the storm lookup rerun every 2 s, so renderers that appear later
                // get trimmed and a newly added storm component is found.
                nextTrim = Time.time + 2f;
                storm = GetComponent<ThorStormFx>();
                // Drop renderers destroyed since the last trim.
                List<SkinnedMeshRenderer> stale = null;
                // Destroyed Unity objects compare equal to null; they are collected and removed
                // after the loop because the dictionary can't change while it is enumerated.
                foreach (SkinnedMeshRenderer skin in originalBones.Keys)
                    if (skin == null)
                        (stale ?? (stale = new List<SkinnedMeshRenderer>())).Add(skin);
                if (stale != null)
                    foreach (SkinnedMeshRenderer skin in stale)
                        originalBones.Remove(skin);
                TrimArmour();
                // Rebuild the plates when the bones they hung from are gone.
                if (plates.Count > 0 && plates[0] == null) Build();
            }
            // The runes glow while the storm is charged or its beam is pouring.
            if (worn && glows.Count > 0)
            {
                if (storm == null) storm = GetComponent<ThorStormFx>();
                bool charged = storm != null && (storm.Charged || storm.BeamPouring);
                SetLit(charged);
                if (charged)
                {
                    // Brightness swings 0.76 to 1 and light intensity 1.3 to 2.3, one cycle about
                    // every 1.57 s. The colour is set on the static materials, so every wearer
                    // pulses together.
                    float pulse = Mathf.Sin(Time.time * 4f);
                    float b = 0.88f + 0.12f * pulse;
                    bandGlow.color = new Color(b, b, b, 1f);
                    medalGlow.color = bandGlow.color;
                    foreach (Light light in lights)
                        if (light != null) light.intensity = 1.8f + 0.5f * pulse;
                }
            }
        }

        private void LateUpdate()
        {
            float t = Time.time - moveStart;
            // The step runs whether or not a move is playing.
            if (stepping && visual != null) Step(visual.up, visual.forward, visual.right);
            if (visual == null || rightArm == null) return;
            if (move == 0) return;
            Vector3 up = visual.up, fwd = visual.forward, right = visual.right;
            if ((move == 3 || move == 4) && t < 1f) return;
            if (move == 1 && t < 1.2f)
            {
                // Both fists turn in and meet in front of the sternum, then snap out.
                float hold = 0.75f;
                // w ramps in over 0.15 s, holds until 0.95 s, then falls to zero at 1.2 s; t 1.075
                // gives 0.5.
                float w = Mathf.Clamp01(t < 0.15f ? t / 0.15f : t > hold + 0.2f ? 1f - (t - hold - 0.2f) / (1.2f - hold - 0.2f) : 1f);
                // e moves the fists out, back and up over the first 0.55 s.
                float e = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.55f));
                // clap runs 0 to 1 between 0.62 s and 0.75 s and is squared, so the hands speed up
                // into the meet.
                float clap = t < hold - 0.13f ? 0f : Mathf.Clamp01((t - (hold - 0.13f)) / 0.13f);
                clap *= clap;
                // A 12 mm vertical shake between 0.4 s and 0.62 s.
                float jolt = t > 0.4f && t < hold - 0.13f ? Mathf.Sin(Time.time * 70f) * 0.012f : 0f;
                foreach (bool left in new bool[] { false, true })
                {
                    Transform arm = left ? leftArm : rightArm;
                    Transform fore = left ? leftForeArm : rightForeArm;
                    Transform hand = left ? leftHand : rightHand;
                    if (arm == null) continue;
                    float side = left ? -1f : 1f;
                    Vector3 at = arm.position;
                    Vector3 cocked = at + right * side * Mathf.Lerp(0.45f, 0.55f, e) + fwd * Mathf.Lerp(0.3f, -0.25f, e) + up * (Mathf.Lerp(0f, 0.25f, e) + jolt);
                    // Sparks crackle at the hands while the charge is building.
                    if (t < hold - 0.13f && t > 0.3f && hand != null && Time.frameCount % 5 == 0)
                        ThorMjolnirFx.Spark(hand.position, Random.Range(0.08f, 0.16f));
                    // Each fist aims 0.04 m to its side of one point above and ahead of the
                    // centre, so they nearly touch.
                    Vector3 clapTo = player.GetCenterPoint() + up * 0.35f + fwd * 0.55f + right * side * 0.04f;
                    PoseMath.Reach(arm, fore, hand, Vector3.Lerp(cocked, clapTo, clap), at - up * 0.35f + right * side * 0.25f, fwd, w);
                }
            }
            else if (t > 1f) move = 0;
        }

        /// <summary>Pose one arm for the punch: crouch, load the fist at the hip, snap it forward.</summary>
        private void Punch(float t, float side, Vector3 up, Vector3 fwd, Vector3 right)
        {
            const float load = 0.45f, hit = 0.58f;
            float weight = Mathf.Clamp01(t < 0.12f ? t / 0.12f : t > hit + 0.2f ? 1f - (t - hit - 0.2f) / (1f - hit - 0.2f) : 1f);
            float ease = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / load));
            float snap = Mathf.Clamp01((t - load) / (hit - load));
            snap = 1f - (1f - snap) * (1f - snap);
            if (chest != null)
                PoseMath.Turn(chest, up, side * (-28f * ease * (1f - snap) + 22f * snap), weight);
            bool isRight = side > 0f;
            Transform strikeArm = side > 0f ? rightArm : leftArm, strikeFore = isRight ? rightForeArm : leftForeArm, strikeHand = isRight ? rightHand : leftHand;
            Transform guardArm = isRight ? leftArm : rightArm, guardFore = isRight ? leftForeArm : rightForeArm, guardHand = isRight ? leftHand : rightHand;
            if (strikeArm == null || guardArm == null) return;
            // Struck arm: hip load to a hard forward extension.
            Vector3 at = strikeArm.position;
            Vector3 hipLoad = at + right * side * 0.12f - fwd * 0.25f - up * 0.12f;
            Vector3 extend = at + fwd * 0.68f - right * side * 0.1f - up * 0.02f;
            Vector3 target = t < load ? Vector3.Lerp(at + fwd * 0.35f - up * 0.25f, hipLoad, ease) : Vector3.Lerp(hipLoad, extend, snap);
            PoseMath.Reach(strikeArm, strikeFore, strikeHand, target, at - up * 0.3f + right * side * 0.35f - fwd * 0.1f, fwd, weight);
            // Off arm: guard raised in front.
            Vector3 guardAt = guardArm.position;
            PoseMath.Reach(guardArm, guardFore, guardHand, guardAt + fwd * 0.32f + up * 0.12f + right * side * 0.12f, guardAt - up * 0.35f - right * side * 0.2f, fwd, weight);
        }

        /// <summary>
        /// Destroying the component also removes the plates and restores the original armour bones.
        /// </summary>
        private void OnDestroy() { Clear(); }
    }
}
