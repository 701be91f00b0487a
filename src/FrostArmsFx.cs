/*
 * Draws a frost effect on a player's arms from a charge count. LateUpdate reads the count each
 * frame, from NjordTentacles.FrostCharges for the local player and from the ZDO for other players.
 * It starts the effect when the count turns positive and schedules a shatter when it drops. Begin
 * finds the humanoid arm bones and builds two line renderers and a right-hand trail. Draw reshapes
 * both lines every frame while they grow over WrapTime, and Freeze swaps in a generated ice
 * material at 1.05 s. Shatter bursts ice shards only if the coils had frozen, then Clear destroys
 * everything, as OnDestroy also does.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // The frost-bind casting around both arms: tendrils of ice coil up each arm,
    // at 1.05s they freeze, mist breathes off the forearms, and the right hand trails
    // frost while attacking. When the charge goes, the frozen arms shatter into ice shards.
    // Built at runtime and attached to the player; does nothing on headless servers.
    [DefaultExecutionOrder(10007)]
    internal class FrostArmsFx : MonoBehaviour
    {
        /// <summary>
        /// Seconds for a coil to grow from its start to the wrist; Draw clamps time / WrapTime to
        /// 1, so after 0.75 s the whole coil shows.
        /// </summary>
        public const float WrapTime = 0.75f;
        /// <summary>
        /// Measured from Begin, so the finished coils stay unfrozen for 0.3 s before turning to
        /// ice.
        /// </summary>
        private const float FreezeAt = 1.05f;
        /// <summary>
        /// Approach + Coil must equal 42, the number of positions Draw writes; Along splits its 0–1
        /// parameter at Approach / 42, about 0.19.
        /// </summary>
        private const int Approach = 8;   // baked vertices: the coil's approach arc
        private const int Coil = 34;      // baked vertices: the coil up the arm
        private const float Turns = 7f;   // half-turns of the spiral
        /// <summary>
        /// Mist emitters parented to the forearms; Clear destroys them and empties this list.
        /// </summary>
        private readonly System.Collections.Generic.List<GameObject> mists = new System.Collections.Generic.List<GameObject>();

        private Player player;
        private ZNetView view;
        private Transform leftArm, leftForeArm, leftHand;
        private Transform rightArm, rightForeArm, rightHand;
        private LineRenderer[] lines;
        private TrailRenderer trail;
        private Vector3 lastHand;
        /// <summary>
        /// Charge count from the previous frame; a drop from positive to zero or below is what
        /// schedules the shatter.
        /// </summary>
        private int charges;
        /// <summary>
        /// Next time a remote player's ZDO is read; between reads the previous count is reused.
        /// </summary>
        private float nextRead;
        /// <summary>
        /// Limits Begin to twice a second, so a player whose bones cannot be found is not searched
        /// every frame.
        /// </summary>
        private float nextBegin;
        /// <summary>
        /// Time the shatter is due; 0 means none is pending.
        /// </summary>
        private float shatterAt;
        /// <summary>
        /// Seconds since Begin, driving growth in Draw and the freeze.
        /// </summary>
        private float time;
        private bool frozen;
        /// <summary>
        /// Right-hand item the trail was last placed for; PlaceTrail re-parents only when this
        /// changes.
        /// </summary>
        private GameObject trailOn;
        private VisEquipment vis;
        /// <summary>
        /// Harmony field reference reading VisEquipment's private m_rightItemInstance, the object
        /// held in the right hand.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> rightItem =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static Material iceMaterial;

        /// <summary>True while the gauntlets are up (drawing them or finishing the bind).</summary>
        public bool Showing => charges > 0 || lines != null;

        private void Awake()
        {
            player = GetComponent<Player>();
            view = GetComponent<ZNetView>();
        }

        private bool FindBones()
        {
            // Bones are cached after the first success; this early return checks only the hands,
            // while a fresh search also requires both upper arms.
            if (rightHand != null && leftHand != null) return true;
            var visual = player != null ? player.GetVisual() : null;
            var animator = visual != null ? visual.GetComponentInChildren<Animator>() : null;
            // GetBoneTransform needs a humanoid avatar, so any other rig returns false and Begin
            // leaves the effect off.
            if (animator == null || !animator.isHuman) return false;
            leftArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            leftForeArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            rightForeArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            return rightHand != null && leftHand != null && rightArm != null && leftArm != null;
        }

        private void LateUpdate()
        {
            // Headless servers draw nothing, and without a Player component there is no charge to
            // read.
            if (Plugin.Headless || player == null) return;
            // Own player's gauntlets come from the local spell state (the target ZDO lags client prediction).
            int c = charges;
            if (player == Player.m_localPlayer)
            {
                c = NjordTentacles.FrostCharges;
            }
            else if (Time.time >= nextRead)
            {
                nextRead = Time.time + 0.15f;
                // An invalid view reads as zero, which ends the effect like a finished charge.
                ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
                c = z != null ? z.GetInt(NjordTentacles.FrostArmsKey, 0) : 0;
            }
            // Only the frame where the count falls from positive sets the due time, so later zero
            // frames do not keep pushing it back.
            if (c <= 0 && charges > 0)
            {
                // The bind ended: shatter the gauntlets after a short delay, longer for
                // remote players; the local player's shatter also waits for an attack in progress.
                shatterAt = Time.time + (player == Player.m_localPlayer ? 0.25f : 1.1f);
            }
            // The local player's shatter waits while an attack plays, but only until 2 s past the
            // due time: due at 10.25 s, an attack lasting to 13 s still shatters at 12.25 s. A
            // count that rises above zero again blocks this branch until the next drop resets
            // shatterAt.
            if (c <= 0 && shatterAt > 0f && Time.time >= shatterAt
                && !(player == Player.m_localPlayer && player.InAttack() && Time.time < shatterAt + 2f))
            {
                shatterAt = 0f;
                Shatter();
            }
            else if (c > 0 && lines == null && Time.time >= nextBegin)
            {
                // A bind starts only when no coils exist; if FindBones fails, lines stays null and
                // the next try waits 0.5 s.
                nextBegin = Time.time + 0.5f;
                Begin();
            }
            // Stored after both checks so the next frame can detect the drop.
            charges = c;
            if (lines == null) return;
            time += Time.deltaTime;
            if (!frozen && time >= FreezeAt) Freeze();
            Draw();
            UpdateTrail();
        }

        private void Begin()
        {
            if (!FindBones()) return;
            time = 0f;
            frozen = false;
            // One width curve shared by both lines: full width at the start, thinning to half by
            // the wrist.
            var thick = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.2f, 0.7f), new Keyframe(1f, 0.5f));
            lines = new LineRenderer[2];
            for (int i = 0; i < 2; i++)
            {
                // Each line needs Approach + Coil positions because Draw sets indices 0 through
                // 41.
                var l = Combat.CreateLine(transform, "tentacle_arm", Approach + Coil);
                TentacleFx.Solid(l);
                // tiled ice, repeated along the line
                l.textureMode = LineTextureMode.Tile;
                l.textureScale = new Vector2(3f, 1f);
                l.widthCurve = thick;
                l.widthMultiplier = 0.17f;
                l.numCornerVertices = 2;
                l.alignment = LineAlignment.View;
                lines[i] = l;
            }
            var go = new GameObject("frost_trail");
            go.transform.SetParent(rightHand, false);
            trail = go.AddComponent<TrailRenderer>();
            trail.time = 0.4f;
            trail.minVertexDistance = 0.03f;
            // The trail tapers from full width at the newest point to nothing at its 0.4 s tail,
            // fading from nearly opaque to transparent.
            trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            trail.widthMultiplier = 0.42f;
            trail.sharedMaterial = Combat.LineMaterial;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(new Color(0.85f, 0.95f, 1f), 0f), new GradientColorKey(new Color(0.5f, 0.75f, 1f), 1f) },
                new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = g;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Starts off; UpdateTrail turns it on only once frozen and attacking.
            trail.emitting = false;
            // Seeds the previous hand position so the first speed sample is not taken from a stale
            // or zero position.
            lastHand = rightHand.position;
        }

        /// <summary>Hardens both coils into ice: the ice material on wider lines, a puff
        /// and a lingering mist at each forearm, and a woosh.</summary>
        private void Freeze()
        {
            // Set first so LateUpdate calls this only once per bind.
            frozen = true;
            var ice = IceMaterial;
            foreach (var l in lines)
            {
                if (l == null) continue;
                l.sharedMaterial = ice;
                l.widthMultiplier = 0.2f;
            }
            // Each forearm gets a one-off puff left in the world and a looping mist that follows
            // the arm until Clear.
            foreach (var forearm in new[] { leftForeArm, rightForeArm })
            {
                if (forearm == null) continue;
                Puff(forearm.position);
                mists.Add(Mist(forearm));
            }
            RuneSound.Play(NorseDemigods.Resources.SfxWoosh2, transform, 0.5f, 1.4f, 40f);
        }

        /// <summary>The charge is spent: the frozen arms burst into ice shards, in the arms' bounds.</summary>
        private void Shatter()
        {
            // A charge that ends before FreezeAt removes the unfrozen coils with no shards.
            if (lines != null && frozen)
            {
                foreach (var pair in new[] { (leftArm, leftHand), (rightArm, rightHand) })
                {
                    var a = pair.Item1;
                    var h = pair.Item2;
                    if (a == null || h == null) continue;
                    // Each box spans from the upper-arm bone to the hand and is at least 0.15
                    // units across around their midpoint, so shards fill the whole arm.
                    var bb = new Bounds((a.position + h.position) * 0.5f, Vector3.one * 0.15f);
                    bb.Encapsulate(a.position);
                    bb.Encapsulate(h.position);
                    IceShards.Burst(bb, IceMaterial);
                }
            }
            // Runs whether or not shards burst, so every shatter leaves no coils, trail or mist
            // behind.
            Clear();
        }

        private static GameObject Mist(Transform arm)
        {
            // keep the mist light and bounded
            var go = new GameObject("frost_mist");
            // The object stays inactive while the particle system is configured and is activated
            // only once setup is done.
            go.SetActive(false);
            go.transform.SetParent(arm, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first because some main-module settings, such as duration,
            // cannot be changed while a system plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.12f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.13f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.95f, 1f, 0.45f), new Color(1f, 1f, 1f, 0.6f));
            main.gravityModifier = -0.03f;
            // World space leaves the mist drifting behind as the arm moves, instead of being
            // dragged along with the forearm.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 10 per second with lifetimes of at most 1.1 s, about 11 particles exist at once,
            // under the cap of 30.
            main.maxParticles = 30;
            var emission = ps.emission;
            emission.rateOverTime = 10f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.12f;
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = BookPose.SoftMaterial();
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.SetActive(true);
            ps.Play();
            return go;
        }

        private static void Puff(Vector3 at)
        {
            var go = new GameObject("frost_puff");
            go.SetActive(false);
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 0.2f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.25f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.95f, 1f, 0.7f), new Color(1f, 1f, 1f, 0.5f));
            main.maxParticles = 30;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // A single burst of 22 particles at the start replaces a steady rate.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 22) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.2f;
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = BookPose.SoftMaterial();
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.SetActive(true);
            ps.Play();
            // 1.5 s outlasts the 0.2 s duration plus the 0.8 s longest lifetime, so no visible
            // particle is cut off; the puff is never parented and stays where the forearm was.
            UnityEngine.Object.Destroy(go, 1.5f);
        }

        /// <summary>Glacier ice: blue-white Voronoi crystals with darker fracture seams,
        /// lit and slightly emissive.</summary>
        private static Material IceMaterial
        {
            get
            {
                if (iceMaterial == null)
                {
                    // Tinted white so the generated texture's colours show unchanged.
                    iceMaterial = KvasirBarkArt.Lit(Color.white, IceTexture());
                    iceMaterial.name = "tentacle_ice";
                    TentacleFx.Dull(iceMaterial, 0.5f);
                    // Only shaders with an _EmissionColor property get the faint blue glow.
                    if (iceMaterial.HasProperty("_EmissionColor"))
                    {
                        iceMaterial.EnableKeyword("_EMISSION");
                        iceMaterial.SetColor("_EmissionColor", new Color(0.1f, 0.2f, 0.3f));
                    }
                }
                return iceMaterial;
            }
        }

        private static Texture2D iceTexture;

        private static Texture2D IceTexture()
        {
            // Built once and cached in a static field shared by every instance.
            if (iceTexture != null) return iceTexture;
            const int n = 128, cells = 18;
            var px = new Color[n * n];
            // The fixed seed places the 18 cell centres identically every run, so the texture is
            // always the same.
            var rnd = new System.Random(911);
            var seeds = new Vector2[cells];
            for (int i = 0; i < cells; i++)
                seeds[i] = new Vector2((float)rnd.NextDouble() * n, (float)rnd.NextDouble() * n);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float best = float.MaxValue, second = float.MaxValue;
                    int id = 0;
                    for (int i = 0; i < cells; i++)
                    {
                        float dx = Mathf.Abs(x - seeds[i].x), dy = Mathf.Abs(y - seeds[i].y);
                        // Distances wrap around the texture edges, so cells continue across the
                        // border and Repeat-wrapped tiles meet without a seam.
                        dx = Mathf.Min(dx, n - dx); dy = Mathf.Min(dy, n - dy);
                        float d = dx * dx + dy * dy;
                        // Tracks the nearest and second-nearest squared distances and the nearest
                        // cell's index.
                        if (d < best) { second = best; best = d; id = i; }
                        else if (d < second) { second = d; }
                    }
                    // Gives each cell its own shade from its index. For cell 3, 111 % 100 = 11
                    // gives a tone of 0.11. The lerp factor below then spans 0.35 to 1.
                    float tone = ((id * 37) % 100) / 100f;
                    // soft noise keeps the base tone calm
                    float soft = Mathf.PerlinNoise(x * 0.07f, y * 0.07f);
                    var col = Color.Lerp(new Color(0.62f, 0.8f, 0.93f), new Color(0.9f, 0.97f, 1f), 0.35f + 0.45f * tone + 0.2f * soft);
                    float d1 = Mathf.Sqrt(best), d2 = Mathf.Sqrt(second);
                    // The gap between the second-nearest and nearest distance is zero on a
                    // boundary between two cells and grows toward a cell's middle.
                    float edge = d2 - d1;
                    // Within 1.2 pixels of a boundary the colour darkens to a blue seam, fully
                    // dark on the boundary itself. From 1.2 to 2.5 a white rim fades out: an edge
                    // of 1.2 gives a half-white mix and 2.5 the plain cell colour.
                    if (edge < 1.2f) col = Color.Lerp(new Color(0.35f, 0.55f, 0.78f), col, edge / 1.2f);
                    else if (edge < 2.5f) col = Color.Lerp(Color.white, col, (edge - 1.2f) / 1.3f * 0.5f + 0.5f);
                    col.a = 1f;
                    px[y * n + x] = col;
                }
            }
            // Random picks may repeat, so up to 40 pixels turn white.
            for (int i = 0; i < 40; i++) px[rnd.Next(n) * n + rnd.Next(n)] = Color.white; // frost glitter
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "tentacle_ice" };
            t.wrapMode = TextureWrapMode.Repeat;
            iceTexture = t;
            iceTexture.SetPixels(px);
            iceTexture.Apply(true);
            return iceTexture;
        }

        private void Clear()
        {
            // Every step checks for null first, so Clear can run after Shatter and again from
            // OnDestroy without effect.
            if (lines != null)
            {
                foreach (var l in lines)
                    if (l != null) UnityEngine.Object.Destroy(l.gameObject);
                lines = null;
            }
            // The trail is destroyed separately because it hangs under the hand or an item.
            if (trail != null) { UnityEngine.Object.Destroy(trail.gameObject); trail = null; }
            // Reset so the next bind's PlaceTrail attaches its new trail.
            trailOn = null;
            foreach (var m in mists)
                if (m != null) UnityEngine.Object.Destroy(m);
            mists.Clear();
        }

        /// <summary>Per frame: each coil grows over WrapTime along an approach curve from
        /// beside the shoulder to the upper arm, then spirals down the upper arm and
        /// forearm bones to the wrist.</summary>
        private void Draw()
        {
            var root = transform;
            var up = Vector3.up;
            var fwd = root.forward;
            var right = root.right;
            var body = root.position;
            // Growth fraction: at time 0.375 s, u is 0.5, so vertices 21 to 41 all collapse onto
            // the coil's tip at s = 0.5, about 38% into the spiral on the upper arm.
            float u = Mathf.Clamp01(time / WrapTime);
            for (int side = 0; side < 2; side++)
            {
                // Mirrors the sideways offsets: -1 for the left arm, +1 for the right.
                float sd = side == 0 ? -1f : 1f;
                var arm = side == 0 ? leftArm : rightArm;
                var fore = side == 0 ? leftForeArm : rightForeArm;
                var hand = side == 0 ? leftHand : rightHand;
                if (arm == null || fore == null || hand == null) continue;
                var start = body + up * 1.45f - fwd * 0.15f + right * sd * 0.15f;     // start beside the shoulder
                var armTarget = arm.position + up * 0.12f - fwd * 0.04f;              // upper-arm target
                var control1 = start + up * 0.18f + right * sd * 0.16f - fwd * 0.08f; // first control point
                var control2 = armTarget + up * 0.10f - fwd * 0.10f;                  // second control point
                // the coil ends just short of the hand on the forearm bone
                var wrist = Vector3.Lerp(fore.position, hand.position, 0.88f);
                for (int i = 0; i < 42; i++)
                {
                    // Spreads the 42 vertices over 0 to 1; vertices beyond the current growth
                    // share the tip position.
                    float s = Mathf.Min(i / 41f, u);
                    lines[side].SetPosition(i, Along(s, start, control1, control2, armTarget, arm.position, fore.position, wrist));
                }
            }
        }

        private Vector3 Along(float s, Vector3 root, Vector3 c1, Vector3 c2,
            Vector3 shoulder, Vector3 upper, Vector3 elbow, Vector3 wrist)
        {
            // 8 / 42 ≈ 0.19 of the line is the approach; the remaining 0.81 is remapped to v from
            // 0 to 1 for the coil.
            float cut = Approach / (float)(Approach + Coil);
            if (s <= cut)
            {
                // the approach: a cubic curve from the start to the upper-arm target
                return Bezier(root, c1, c2, shoulder, s / cut);
            }
            // the coil: a spiral around the upper arm, then the forearm
            float v = (s - cut) / (1f - cut);
            // The first half of v winds from the upper-arm bone to the elbow, the second from the
            // elbow to the wrist point. w is the fraction along that bone: v 0.75 gives w 0.5,
            // halfway down the forearm.
            var half = v < 0.5f ? upper : elbow;
            var next = v < 0.5f ? elbow : wrist;
            float w = v < 0.5f ? v / 0.5f : (v - 0.5f) / 0.5f;
            var seg = next - half;
            var at = half + seg * w;
            // A zero-length bone falls back to pointing down, so the cross products below still
            // get a direction.
            seg = seg.sqrMagnitude > 0.0001f ? seg.normalized : Vector3.down;
            // Tangent and normal form a frame around the bone. If the bone runs along the body's
            // forward axis, world up is used instead.
            var tangent = Vector3.Cross(seg, base.transform.forward);
            if (tangent.sqrMagnitude < 0.0001f) tangent = Vector3.Cross(seg, Vector3.up);
            tangent.Normalize();
            var normal = Vector3.Cross(seg, tangent);
            // The phase advances through Turns × 2π radians across the whole coil.
            float phase = v * Turns * 2f * Mathf.PI;
            float radius = Mathf.Lerp(0.095f, 0.075f, v);
            // For v below 1/6 the point is pulled back toward the approach's end, so the spiral
            // leaves the curve without a jump.
            float bind = Mathf.Clamp01(v * 6f); // blends in from the approach's end
            var ring = at + (tangent * Mathf.Cos(phase) + normal * Mathf.Sin(phase)) * radius;
            return Vector3.Lerp(shoulder, ring, bind);
        }

        private void UpdateTrail()
        {
            if (trail == null || rightHand == null) return;
            PlaceTrail();
            float dt = Time.deltaTime;
            // Hand speed in units per second; a frame with zero deltaTime counts as still.
            float speed = dt > 0f ? (rightHand.position - lastHand).magnitude / dt : 0f;
            lastHand = rightHand.position;
            // Other players' attack state is not read here, so a right hand moving faster than 2
            // units per second counts as attacking for them.
            bool attacking = player == Player.m_localPlayer ? player.InAttack() : speed > 2f;
            trail.emitting = frozen && attacking;
        }

        /// <summary>Parents the trail near the tip of the right-hand item, extrapolated
        /// from the hand through the item's bounds centre, or on the hand without one.
        /// Re-parents when the item changes or the trail lost its parent.</summary>
        private void PlaceTrail()
        {
            if (vis == null) vis = GetComponent<VisEquipment>();
            var want = vis != null ? rightItem(vis) : null;
            // Nothing to do while the same item is held and the trail still has a parent.
            if (want == trailOn && trail.transform.parent != null) return;
            trailOn = want;
            Transform space = rightHand;
            var trailPosition = rightHand.position;
            if (want != null)
            {
                var bounds = PrefabVisuals.RendererBounds(want);
                var offset = bounds.center - rightHand.position;
                // Items with tiny bounds, or whose centre sits on the hand, keep the trail on the
                // hand.
                if (bounds.size.sqrMagnitude > 0.01f && offset.sqrMagnitude > 0.0001f)
                {
                    space = want.transform;
                    // Pushes past the bounds centre along the hand-to-centre line. A centre 0.5
                    // from the hand places the trail 0.9 from it, near the tip. This is a world
                    // position, kept through the parenting below.
                    trailPosition = rightHand.position + offset * 1.8f;
                }
            }
            trail.transform.SetParent(space, true);
            trail.transform.position = trailPosition;
            // Clearing drops points from the old placement, so the move draws no streak.
            trail.Clear();
        }

        private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u)
        {
            float o = 1f - u;
            // Cubic Bernstein form: u 0 returns a, u 1 returns d, and b and c only bend the curve
            // between them.
            return o * o * o * a + 3f * o * o * u * b + 3f * o * u * u * c + u * u * u * d;
        }

        private void OnDestroy() => Clear();
    }
}
