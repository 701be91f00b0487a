/*
 * Draws a sea god's tentacles and runs a blocking guard. TentacleFx creates four LineRenderers and
 * reshapes them every LateUpdate along cubic Bezier spines with a travelling sine wave. A
 * normalized clock moves them through emerge, rear, curl, slam and retract, unless Fly or LandSlam
 * switches them to UpdateLeap's timed modes. Materials and a procedural scale texture are built
 * once and shared by all instances. NjordTentacleShield keeps static guard state for the local
 * player: it is ticked from a Player.Update postfix, consumes frontal hits in an RPC_Damage prefix
 * and writes its state to the player's ZDO when it changes.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Four arms run on a clock that advances by deltaTime times speed and destroys the component
    /// at Duration. At normal speed the arms emerge until 0.30, rear until 0.50, curl down until
    /// 0.64, stay planted and retract after 0.85. With HeavySpeed the whole 1.07 clock lasts about
    /// 1.39 s.
    /// </summary>
    internal class TentacleFx : MonoBehaviour
    {
        /// <summary>
        /// Length of the normalized clock; reaching it destroys the component, so at speed 1 and
        /// without a hold the effect lasts 1.07 s.
        /// </summary>
        public const float Duration = 1.07f;
        /// <summary>
        /// Clock value where the tips land: the one-time shake fires and the anchors are recorded
        /// here, and Hold pins the clock at this value.
        /// </summary>
        public const float SlamEnd = 0.64f;
        /// <summary>
        /// Forward distance of the strike point, multiplied by size: 3.8 normally, 4.75 heavy.
        /// </summary>
        public const float Reach = 3.8f;
        private const float EmergeEnd = 0.30f;
        private const float RearEnd = 0.50f;
        /// <summary>
        /// From here the drawn fraction of each arm shrinks to zero; Release jumps the clock to
        /// this value.
        /// </summary>
        private const float RetractStart = 0.85f;
        /// <summary>
        /// Seconds of game time a hold may pin the clock at SlamEnd before Release is forced.
        /// </summary>
        private const float MaxHold = 3.0f;

        /// Speed multiplier and a size multiplier on the reach and width.
        public const float HeavySpeed = 0.7692308f;
        public const float HeavySize = 1.25f;
        /// <summary>
        /// Vertex count per line; CreateLine gets it and both drawing loops write exactly this many
        /// positions.
        /// </summary>
        private const int Points = 28;
        private const float Thickness = 0.55f;
        /// <summary>
        /// Applied after the tip is chosen, so a caster moving away from planted anchors drags the
        /// tips along instead of stretching the arms without limit.
        /// </summary>
        private const float MaxStretch = 7.5f;
        private static Material scaleMaterial;
        private static Material solidMaterial;

        /// <summary>
        /// One entry per arm and the source of the line count: x is the side (-1 left, +1 right), y
        /// the shoulder height. Entries 0–1 form the upper pair and 2–3 the lower, and i / 2
        /// selects the pair.
        /// </summary>
        private static readonly Vector2[] Layout =
        {
            new Vector2(-1f, 1.45f), new Vector2(1f, 1.45f),
            new Vector2(-1f, 1.10f), new Vector2(1f, 1.10f),
        };

        private LineRenderer[] lines;
        private float time;
        private float speed = 1f;
        private float size = 1f;
        private bool shaken;
        private bool hold;
        private float holdTime;
        /// <summary>
        /// Allocated on the first frame at or past SlamEnd; Vector3.zero marks an arm whose ground
        /// point is not yet stored.
        /// </summary>
        private Vector3[] anchors;
        /// <summary>
        /// Set by TakeOver; while present, emerging arms lerp from these points and are drawn full
        /// length from the first frame.
        /// </summary>
        private Vector3[] startTips;

        private const int ModeNormal = 0, ModeFly = 1, ModeLand = 2;
        /// <summary>
        /// Seconds into a landing when tips reach the ground and the shake, dust and ring fire.
        /// </summary>
        public const float LandStrike = 0.10f;
        /// <summary>
        /// A landing keeps full arms until 0.45 s, shrinks them to nothing by 0.70 s, then destroys
        /// the component.
        /// </summary>
        private const float LandHoldEnd = 0.45f, LandEnd = 0.70f;
        /// <summary>
        /// Seconds to blend from the snapshot into the tucked flying pose.
        /// </summary>
        private const float FlyBlend = 0.20f;
        private const float MaxFly = 9.0f;
        private int mode;
        private float modeTime;
        /// <summary>
        /// Last drawn tip per arm, allocated in LateUpdate; BeginMode snapshots it so a mode switch
        /// starts from where the arms were.
        /// </summary>
        private Vector3[] tips;
        private Vector3[] modeFrom;
        private bool landShaken;
        private float landGroundY;

        /// <summary>
        /// Width is set from size only in Start, so calling this after Start still scales shapes
        /// and Reach but leaves the line width unchanged.
        /// </summary>
        public void Heavy()
        {
            speed = HeavySpeed;
            size = HeavySize;
        }

        /// Rise from the guard's pattern, so handing over from the shield is a reel
        /// in place rather than a cut.
        public void TakeOver(TentacleShieldFx guard)
        {
            // If guard is null or Tips reports false, startTips keeps its previous value and the
            // arms grow out of the shoulders.
            Vector3[] p;
            if (guard != null && guard.Tips(out p))
            {
                startTips = p;
            }
        }

        /// <summary>
        /// Called before the slam, the clock keeps running until SlamEnd and then stops; called
        /// later, it is rewound to SlamEnd. Resetting holdTime gives each Hold the full MaxHold.
        /// </summary>
        public void Hold()
        {
            hold = true;
            holdTime = 0f;
            if (time > SlamEnd)
            {
                time = SlamEnd;
            }
        }

        /// <summary>
        /// Also drops fly and land back to the normal clock; a clock already past RetractStart is
        /// left where it is.
        /// </summary>
        public void Release()
        {
            hold = false;
            mode = ModeNormal;
            if (time < RetractStart)
            {
                time = RetractStart;
            }
        }

        public void Fly()
        {
            // Cleared so a later Release back to normal mode does not pin the clock.
            hold = false;
            BeginMode(ModeFly);
        }

        /// <summary>
        /// Casts from 0.5 above the transform down 8 units. Standing at y 10 over ground at 6, the
        /// hit lies 4.5 away and 6 is used; over ground at 1 the ray misses and the tips use 10.
        /// </summary>
        public void LandSlam()
        {
            BeginMode(ModeLand);
            landShaken = false;
            Vector3 at = transform.position;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            RaycastHit hit;
            landGroundY = Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out hit, 8f, mask)
                ? hit.point.y
                : at.y;
        }

        /// <summary>
        /// Before the first LateUpdate tips is null, so modeFrom keeps its old value and a fresh
        /// effect starts from the shoulders. The clone keeps later writes to tips from moving the
        /// blend start.
        /// </summary>
        private void BeginMode(int next)
        {
            mode = next;
            modeTime = 0f;
            if (tips != null)
            {
                modeFrom = (Vector3[])tips.Clone();
            }
        }

        /// <summary>
        /// Upper arms point forward, lower arms back, and x adds the side. Arm 0 gets (forward -
        /// right) / √2, front left; arm 3 gets back right.
        /// </summary>
        private Vector3 LandDirection(int i)
        {
            Transform t = transform;
            float side = Layout[i].x;
            return (t.right * side + (i < 2 ? t.forward : -t.forward)).normalized;
        }

        /// <summary>
        /// modeTime counts plain seconds; speed does not affect it.
        /// </summary>
        private void UpdateLeap()
        {
            float dt = Time.deltaTime;
            modeTime += dt;
            // Flying ends only by timeout, Release or another mode; a landing ends itself at
            // LandEnd.
            if ((mode == ModeFly && modeTime > MaxFly) || (mode == ModeLand && modeTime >= LandEnd))
            {
                Destroy(this);
                return;
            }
            Transform t = transform;
            Vector3 up = Vector3.up;
            Vector3 fwd = t.forward;
            Vector3 right = t.right;
            Vector3 body = t.position;
            // Fraction of each arm that is drawn. At 0.575 s into a landing: (0.575 - 0.45) / 0.25
            // = 0.5, so 1 - 0.25 = 0.75.
            float drawn = mode == ModeLand && modeTime > LandHoldEnd
                ? 1f - Ease((modeTime - LandHoldEnd) / (LandEnd - LandHoldEnd))
                : 1f;
            for (int i = 0; i < lines.Length; i++)
            {
                float side = Layout[i].x;
                // Integer division stored as a float: 0 for the upper pair and 1 for the lower,
                // which sits 0.30 further out.
                float root = i / 2;
                Vector3 shoulder = body + up * Layout[i].y - fwd * 0.12f + right * side * 0.15f;
                Vector3 from = modeFrom != null ? modeFrom[i] : shoulder;
                Vector3 tip;
                Vector3 direction = LandDirection(i);
                if (mode == ModeFly)
                {
                    // Each tip circles a point 3.6 up and 1.4 out along its diagonal with radius
                    // 0.18, phase-shifted per arm so they don't move together.
                    float wrig = modeTime * 9f + i * 1.6f;
                    Vector3 tucked = body + up * (3.6f + 0.30f * root)
                        + direction * 1.4f + (up * Mathf.Sin(wrig) + direction * Mathf.Cos(wrig)) * 0.18f;
                    tip = Vector3.Lerp(from, tucked, Mathf.SmoothStep(0f, 1f, modeTime / FlyBlend));
                }
                else
                {
                    // 2.1 out along the arm's diagonal, 0.30 more for the lower pair, with its
                    // height forced just above the raycast ground.
                    Vector3 groundBase = body + direction * (2.1f + 0.30f * root);
                    groundBase.y = landGroundY + 0.05f;
                    if (modeTime < LandStrike)
                    {
                        float u = modeTime / LandStrike;
                        // Squaring u makes the tip accelerate into the ground through a point 1.2
                        // beyond its start.
                        tip = Quadratic(from, from + direction * 1.2f, groundBase, u * u);
                    }
                    else
                    {
                        tip = groundBase;
                    }
                }
                tip = shoulder + Vector3.ClampMagnitude(tip - shoulder, MaxStretch);
                tips[i] = tip;
                float sag = mode == ModeFly ? 1.2f : 2.0f;
                Vector3 c1 = shoulder - fwd * 0.5f + up * 0.70f + right * side * 0.6f;
                Vector3 c2 = Vector3.Lerp(shoulder, tip, 0.55f) + up * sag + right * side * 0.30f;
                // For a tip straight above the shoulder the cross product is zero and normalizes
                // to zero, so that arm draws without the wave.
                Vector3 lat = Vector3.Cross((tip - shoulder).normalized, up).normalized;
                // Flying wriggles hard, the slam only at the strike.
                float amp = mode == ModeFly
                    ? 0.20f
                    : modeTime < LandStrike ? 0.08f : 0.03f;
                for (int p = 0; p < Points; p++)
                {
                    // Scaling u by drawn packs all points onto the first part of the spine, so the
                    // arm gets shorter rather than fading out.
                    float u = drawn * p / (Points - 1);
                    Vector3 spine = Bezier(shoulder, c1, c2, tip, u);
                    float wave = Mathf.Sin(u * Mathf.PI * 3f - modeTime * 12f + i * 1.7f) * amp * u;
                    lines[i].SetPosition(p, spine + lat * wave);
                }
            }
            // Fires once per LandSlam, since LandSlam resets landShaken.
            if (mode == ModeLand && !landShaken && modeTime >= LandStrike)
            {
                landShaken = true;
                Vector3 point = new Vector3(body.x, landGroundY, body.z);
                CameraShake.Add(point, 25f, 0.45f);
                DustCloud.Spawn(point, Plugin.ShockwaveRadius.Value * 0.6f);
                ShockRing.Spawn(point, Plugin.ShockwaveRadius.Value);
            }
        }

        /// <summary>
        /// With no base line material available the component removes itself, and OnDestroy finds
        /// no lines to clean up.
        /// </summary>
        private void Start()
        {
            if (ScaleMaterial == null)
            {
                Destroy(this);
                return;
            }
            // Width falls from full at the shoulder to 0.55 at 60% of the length and 0.06 at the
            // tip.
            AnimationCurve taper = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.6f, Thickness), new Keyframe(1f, 0.06f));
            Gradient ice = new Gradient();
            ice.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(0.75f, 0.8f, 0.9f), 0f),
                    new GradientColorKey(new Color(1f, 0.85f, 1f), 1f),
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 1f),
                });
            lines = new LineRenderer[Layout.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                LineRenderer line = Combat.CreateLine(transform, "tentacle", Points);
                // Replaces the line material with the shared lit scale material; per-instance
                // color comes from the gradient.
                Solid(line);
                line.textureMode = LineTextureMode.Tile;
                line.textureScale = new Vector2(2f, 1f);
                line.widthCurve = taper;
                line.widthMultiplier = Thickness * size;
                line.colorGradient = ice;
                line.numCornerVertices = 3;
                line.alignment = LineAlignment.View;
                lines[i] = line;
            }
        }

        private void LateUpdate()
        {
            if (lines == null)
            {
                return;
            }
            // Created here rather than in Start so UpdateLeap and the drawing loop always have a
            // buffer to write.
            if (tips == null)
            {
                tips = new Vector3[lines.Length];
            }
            if (mode != ModeNormal)
            {
                UpdateLeap();
                return;
            }
            // The clock is pinned only once it reaches SlamEnd, and holdTime counts only while
            // pinned.
            if (hold && time >= SlamEnd)
            {
                time = SlamEnd;
                holdTime += Time.deltaTime;
                if (holdTime > MaxHold)
                {
                    Release();
                }
            }
            else
            {
                time += Time.deltaTime * speed;
            }
            if (time >= Duration)
            {
                Destroy(this);
                return;
            }

            // After the strike a held set keeps its hooks in the ground, so the stretching
            // pulls against an anchor rather than following the caster out like a lead.
            bool plant = anchors != null && time < RetractStart;

            // Fraction of each arm drawn. Without startTips it grows by SmoothStep over 0.30; with
            // them it is full at once because the tips lerp from the guard's pose. During
            // retraction at time 0.96: (0.96 - 0.85) / 0.22 = 0.5, so 0.75.
            float emerge = startTips != null && time < EmergeEnd
                ? 1f
                : time < EmergeEnd
                    ? Mathf.SmoothStep(0f, 1f, time / EmergeEnd)
                    : time > RetractStart
                        ? 1f - Ease((time - RetractStart) / (Duration - RetractStart))
                        : 1f;
            // 0 before 0.30, rising to 1 at 0.50.
            float rising = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((time - EmergeEnd) / (RearEnd - EmergeEnd)));

            // Squared ramp from 0 at 0.50 to 1 at 0.64; earlier values clamp to 0.
            float curl = Ease(Mathf.Clamp01((time - RearEnd) / (SlamEnd - RearEnd)));
            // Runs on the first frame at or past SlamEnd, and only once per instance; the spot is
            // the nominal Reach point, not any single arm's ground point.
            if (!shaken && time >= SlamEnd)
            {
                shaken = true;
                Vector3 spot = transform.position + transform.forward * (Reach * size);
                if (GameCamera.instance != null)
                {
                    GameCamera.instance.AddShake(spot, 25f, 2f, false);
                }
                CameraShake.Add(spot, 25f, 1f);
                DustCloud.Spawn(spot, 3f);
            }

            Transform t = transform;
            Vector3 up = t.up;
            Vector3 fwd = t.forward;
            Vector3 right = t.right;
            for (int i = 0; i < lines.Length; i++)
            {
                float side = Layout[i].x;
                // Pairs stagger through the writhe and the sweep, so the arms never read as
                // a mirrored pair doing one thing.
                float stagger = 1f + i / 2 * 0.35f;
                // Each arm leaves from its own point on the chest, high or low.
                Vector3 shoulder = t.position + up * Layout[i].y - fwd * 0.12f + right * side * 0.15f;
                // Key poses around the shoulder, all multiplied by size: a is where an arm first
                // appears, b is reared high and back, c leans over the front before the curl to
                // the ground.
                Vector3 a = shoulder + (up * 1.8f - fwd * 0.9f + right * side * 1.3f * stagger) * size;
                Vector3 b = shoulder + (up * 4.2f - fwd * 1.7f + right * side * 1.1f * stagger) * size;
                Vector3 c = shoulder + (up * 4.8f + fwd * 1.4f + right * side * 0.8f * stagger) * size;
                // Right arms (odd i) strike 0.30 further out, and the lower pair spreads wider. At
                // normal size, arm 3 lands 4.1 forward and 0.8 to the right.
                Vector3 ground = t.position + fwd * (Reach * size + 0.30f * (i % 2)) + right * side * (0.45f + 0.35f * (i / 2)) * size + up * 0.05f;
                if (time >= SlamEnd && anchors == null)
                {
                    anchors = new Vector3[lines.Length];
                }
                // Each arm stores its ground point once; later frames reuse it, so the planted
                // tips stay put in the world while the caster moves.
                if (anchors != null && time >= SlamEnd && anchors[i] == Vector3.zero)
                {
                    anchors[i] = ground;
                }
                // Emerge lerps toward a, rearing goes from a to b, and then either the anchor is
                // used while planting or the tip curls from b over c down to ground.
                Vector3 tip = time < EmergeEnd
                    ? (startTips != null
                        ? Vector3.Lerp(startTips[i], a, Mathf.SmoothStep(0f, 1f, time / EmergeEnd))
                        : Vector3.Lerp(shoulder - fwd * 0.30f, a, emerge))
                    : time < RearEnd
                        ? Vector3.Lerp(a, b, rising)
                        : plant && anchors[i] != Vector3.zero
                            ? anchors[i]
                            : Quadratic(b, c, ground, curl);
                tip = shoulder + Vector3.ClampMagnitude(tip - shoulder, MaxStretch);
                tips[i] = tip;

                Vector3 c1 = shoulder - fwd * 0.9f + up * 0.7f + right * side * 0.7f;
                // The middle control point lifts from 0.8 to 2.4 as the arm rears or curls, giving
                // the arch its height.
                Vector3 c2 = Vector3.Lerp(shoulder, tip, 0.55f) + up * Mathf.Lerp(0.8f, 2.4f, Mathf.Max(rising, curl)) + right * side * 0.4f;

                Vector3 lat = Vector3.Cross((tip - shoulder).normalized, up).normalized;
                // A held arm jitters with a small fast wave; otherwise the wave shrinks from 0.28
                // to 0.056 as the curl completes.
                float amp = hold ? 0.06f + 0.04f * Mathf.Sin(time * 40f + holdTime * 30f) : 0.28f * (1f - 0.8f * curl);
                for (int p = 0; p < Points; p++)
                {
                    // Scaled by emerge, so emerging and retracting arms draw only part of their
                    // spine.
                    float u = emerge * p / (Points - 1);
                    Vector3 spine = Bezier(shoulder, c1, c2, tip, u);
                    float wave = Mathf.Sin(u * Mathf.PI * 3f - time * 12f + i * 1.7f) * amp * u;
                    lines[i].SetPosition(p, spine + lat * wave);
                }
            }
        }

        /// <summary>
        /// Ease-in curve: the value starts slowly and speeds up toward 1.
        /// </summary>
        private static float Ease(float x)
        {
            return x * x;
        }

        /// <summary>
        /// Quadratic Bezier from a to c, bent toward b; u runs from 0 to 1.
        /// </summary>
        private static Vector3 Quadratic(Vector3 a, Vector3 b, Vector3 c, float u)
        {
            float v = 1f - u;
            return v * v * a + 2f * v * u * b + u * u * c;
        }

        /// <summary>
        /// Cubic Bezier from a to d with control points b and c.
        /// </summary>
        private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u)
        {
            float v = 1f - u;
            return v * v * v * a + 3f * v * v * u * b + 3f * v * u * u * c + u * u * u * d;
        }

        // One shared material, re-colored per instance; a material per cast would never
        // be destroyed.
        internal static Material ScaleMaterial
        {
            get
            {
                // Stays null, and is tried again on every access, until Combat.LineMaterial
                // exists.
                if (scaleMaterial == null && Combat.LineMaterial != null)
                {
                    scaleMaterial = new Material(Combat.LineMaterial) { mainTexture = ScaleTexture };
                }
                return scaleMaterial;
            }
        }

        private static Texture2D ScaleTexture
        {
            get
            {
                // Built on first access and reused by both materials.
                return scaleTexture != null ? scaleTexture : scaleTexture = BuildScaleTexture();
            }
        }

        internal static Material SolidMaterial
        {
            get
            {
                if (solidMaterial == null)
                {
                    // Built once on first access and dulled so the scales don't shine.
                    solidMaterial = KvasirBarkArt.Lit(Color.white, ScaleTexture);
                    Dull(solidMaterial, 0.18f);
                }
                return solidMaterial;
            }
        }

        /// <summary>
        /// Only sets properties the shader actually has, so it works with shaders that lack them.
        /// </summary>
        internal static void Dull(Material material, float gloss)
        {
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", gloss);
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0f);
            }
        }

        internal static void Solid(LineRenderer line)
        {
            // sharedMaterial assigns the shared material without creating a copy per line.
            line.sharedMaterial = SolidMaterial;
            line.generateLightingData = true;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private static Texture2D scaleTexture;

        /// <summary>
        /// Fills a 128×128 sheet with a staggered grid of round scales: 4 columns of 32 px along
        /// the arm and 6 rows of 21.33 px around it, with odd rows shifted half a column. The
        /// texture repeats along u but not along v.
        /// </summary>
        private static Texture2D BuildScaleTexture()
        {
            const int Width = 128;
            const int Height = 128;
            const float PitchU = 32f;  // along the arm: 4 columns
            const float PitchV = 21.333334f; // around it: 6 rows
            // Radius 32 × 0.78 = 24.96 px, wider than the spacing, so neighbouring scales overlap.
            float r = Mathf.Max(PitchU, PitchV) * 0.78f;
            Color shadow = new Color(0.08f, 0.36f, 0.42f);
            Color midblue = new Color(0.22f, 0.16f, 0.42f);
            Color cold = new Color(0.55f, 0.9f, 0.85f);
            Texture2D tex = new Texture2D(Width, Height, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "tentacle_scales";
            Color[] px = new Color[Width * Height];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // Among the centers within reach, the one with the largest du wins, that is,
                    // the center furthest back along u. This makes each scale lie over the one
                    // ahead of it.
                    float bestDu = float.MinValue;
                    float bestR = 0f;
                    int bestId = 0;
                    for (int v = -1; v <= Height / (int)PitchV; v++)
                    {
                        float cv = (v + 0.5f) * PitchV;
                        float off = (v & 1) == 0 ? 0f : PitchU * 0.5f;
                        for (int k = -1; k <= Width / (int)PitchU; k++)
                        {
                            float cu = k * PitchU + off;
                            // Wraps the u distance into -64..64 so scales continue across the seam
                            // where the texture repeats.
                            float du = Mathf.Repeat(x - cu + Width * 0.5f, Width) - Width * 0.5f;
                            float dv = y - cv;
                            float d = Mathf.Sqrt(du * du + dv * dv);
                            if (d < r && du > bestDu)
                            {
                                bestDu = du;
                                bestR = d / r;
                                // Tone seed mixed from the row and from the column taken modulo 4,
                                // so it repeats with the four columns.
                                bestId = ((v * 73856093) ^ (((k % 4 + 4) % 4) * 19349663));
                            }
                        }
                    }
                    // A pixel no scale covers keeps id 0 and bestR 0, which gives the base shadow
                    // color at the darkest light.
                    float tone = Mathf.Abs(bestId % 100) / 100f;
                    Color c = Color.Lerp(shadow, midblue, tone * 0.7f);
                    // Dark near the scale center and brighter toward the rim: 0.55 up to bestR
                    // 0.2, rising to 1.25 by 0.85.
                    float light = Mathf.Lerp(0.55f, 1.25f, Mathf.SmoothStep(0.2f, 0.85f, bestR));
                    c = Color.Lerp(c * light, cold, Mathf.SmoothStep(0.6f, 0.85f, bestR) * 0.35f);
                    if (bestR > 0.88f)
                    {
                        c *= 0.3f; // the seam all the way around each scale
                    }
                    // Runs 0 at the edges and 1 across the middle, so the brightness goes from
                    // 0.35 at the line's edges to 1.10 at its center.
                    float across = Mathf.Sin((y + 0.5f) / Height * Mathf.PI);
                    c *= 0.35f + 0.75f * across;
                    c.a = 1f;
                    px[y * Width + x] = c;
                }
            }
            tex.SetPixels(px);
            // Passing true rebuilds the mip chain the texture was created with.
            tex.Apply(true);
            return tex;
        }

        /// <summary>
        /// Each line's GameObject is destroyed here, so Destroy(this) also removes the drawn arms.
        /// </summary>
        private void OnDestroy()
        {
            if (lines == null)
            {
                return;
            }
            foreach (LineRenderer line in lines)
            {
                if (line != null)
                {
                    Destroy(line.gameObject);
                }
            }
        }
    }

    /// Blocking without a shield raises a tentacle shield: hits from the front are
    /// softened with a splash, and three of them break it for a cooldown.
    internal static class NjordTentacleShield
    {
        /// <summary>
        /// Stable hashes give every client the same ZDO keys; StateKey holds 0, 1 or 2 and HitsKey
        /// holds the count of unexpired hits.
        /// </summary>
        internal static readonly int StateKey = "lad_tshield".GetStableHashCode();
        internal static readonly int HitsKey = "lad_tshield_hits".GetStableHashCode();

        /// Held this long before it comes up, so only a block that stays put is a guard.
        public const float RaiseDelay = 0.40f;
        public const int MaxHits = 3;
        /// <summary>
        /// Hits older than 30 s are dropped in Tick, so a break needs three hits within that
        /// window.
        /// </summary>
        public const float HitMemory = 30f;
        /// <summary>
        /// A hit counts as frontal when the cosine between facing and the flattened reversed hit
        /// direction is at least 0.17, about 80° to either side of straight ahead.
        /// </summary>
        private const float FrontCos = 0.17f;

        public const int StateDown = 0;
        public const int StateUp = 1;
        public const int StateBroken = 2;

        /// <summary>
        /// These statics describe the local player only, since Tick and Absorb run only for
        /// Player.m_localPlayer.
        /// </summary>
        public static bool Up { get; private set; }
        public static int State { get; private set; }
        public static int HitsTaken { get { return hits.Count; } }
        /// <summary>
        /// Seconds left on the break cooldown, 0 once it has passed.
        /// </summary>
        public static float BrokenLeft { get { return Mathf.Max(0f, brokenUntil - Time.time); } }

        /// <summary>
        /// -1 means no guard is being held; otherwise it is the Time.time when guarding began.
        /// </summary>
        private static float blockSince = -1f;
        private static float brokenUntil;
        private static readonly List<float> hits = new List<float>();
        /// <summary>
        /// -1 never matches a real value, so the first Publish always writes.
        /// </summary>
        private static int publishedState = -1;
        private static int publishedHits = -1;

        /// <summary>
        /// Reads the private left-hand item field on Humanoid.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> leftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        internal static bool HasShield(Player player)
        {
            ItemDrop.ItemData left = leftItem(player);
            return left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        private static bool Guarding(Player player)
        {
            // Needs the Njord god, an active block with no shield in the left hand, and none of
            // the listed powers active.
            return !player.IsDead()
                && player.IsBlocking()
                && Plugin.IsGod(player, "Njord")
                && !HasShield(player)
                && !NjordBubble.Active && !NjordTornado.Riding
                && !NjordSwing.Active && !NjordLeap.Busy && !NjordTentacles.Busy;
        }

        private static void Tick(Player player)
        {
            // Expired hits are pruned first so the count that is published is current.
            while (hits.Count > 0 && Time.time - hits[0] > HitMemory)
            {
                hits.RemoveAt(0);
            }
            bool guarding = Guarding(player);
            // Any interruption resets the start, so the 0.40 s wait begins again with each new
            // block: a block from t 10 raises the guard at 10.4.
            if (!guarding)
            {
                blockSince = -1f;
            }
            else if (blockSince < 0f)
            {
                blockSince = Time.time;
            }
            // The cooldown outranks guarding, so State reads broken even while the player isn't
            // blocking.
            bool broken = Time.time < brokenUntil;
            Up = guarding && !broken && Time.time - blockSince >= RaiseDelay;
            State = broken ? StateBroken : (Up ? StateUp : StateDown);
            Publish(player);
        }

        /// Published for other players to see; only written when it changes.
        private static void Publish(Player player)
        {
            // The published markers change only after a valid write, so a write that couldn't
            // happen is retried on the next tick.
            if (State == publishedState && hits.Count == publishedHits)
            {
                return;
            }
            ZNetView view = KvasirDisguise.nview(player);
            if (view == null || !view.IsValid())
            {
                return;
            }
            publishedState = State;
            publishedHits = hits.Count;
            view.GetZDO().Set(StateKey, State);
            view.GetZDO().Set(HitsKey, hits.Count);
        }

        private static void Absorb(Player player, HitData hit)
        {
            // The config value is clamped to 0..1; 0.6 scales the damage by 0.4.
            hit.ApplyModifier(1f - Mathf.Clamp01(Plugin.TentacleShieldReduction.Value));
            hits.Add(Time.time);
            NorseDemigods.Helper.PlaySoundEffect(
                NorseDemigods.Resources.SfxWaterSplash,
                hit.m_point != Vector3.zero ? hit.m_point : player.GetCenterPoint());
            // Setting Up to false right away stops later hits in the same frame from being
            // absorbed once the guard breaks.
            if (hits.Count >= MaxHits)
            {
                brokenUntil = Time.time + Plugin.TentacleShieldBroken.Value;
                hits.Clear();
                Up = false;
                State = StateBroken;
                player.Message(
                    MessageHud.MessageType.TopLeft,
                    Loc.T("lad_tshield_broken", Mathf.CeilToInt(Plugin.TentacleShieldBroken.Value)));
            }
            Publish(player);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            /// <summary>
            /// Remote players' updates are ignored, so the static state follows only the local
            /// player.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    NjordTentacleShield.Tick(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Patch
        {
            /// <summary>
            /// High priority puts this prefix ahead of normal-priority prefixes on RPC_Damage.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Character __instance, HitData hit)
            {
                // Skips hits with no attacker or no damage, and any hit not on the local player.
                if (!NjordTentacleShield.Up || hit == null || !ReferenceEquals(__instance, Player.m_localPlayer)
                    || !hit.HaveAttacker() || hit.GetTotalDamage() <= 0f)
                {
                    return;
                }

                // Both vectors are flattened to the ground plane. A hit from straight ahead gives
                // a dot of 1 and is absorbed; one from the side gives 0 and passes through; a
                // purely vertical hit leaves a near-zero vector and is ignored.
                Vector3 incoming = -hit.m_dir;
                incoming.y = 0f;
                Vector3 facing = __instance.transform.forward;
                facing.y = 0f;
                if (incoming.sqrMagnitude < 0.0001f
                    || Vector3.Dot(incoming.normalized, facing.normalized) < NjordTentacleShield.FrontCos)
                {
                    return;
                }

                NjordTentacleShield.Absorb((Player)__instance, hit);
            }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class Player_Awake_Patch
        {
            private static void Postfix(Player __instance)
            {
                // Added to every Player instance, not only the local one.
                __instance.gameObject.AddComponent<TentacleShieldFx>();
                __instance.gameObject.AddComponent<FrostArmsFx>();
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_Patch
        {
            private static void Prefix(Player __instance)
            {
                if (ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    // The guard and published state are reset so the next local character starts
                    // down and republishes; hits and brokenUntil are kept, so a running cooldown
                    // carries over.
                    blockSince = -1f;
                    Up = false;
                    State = StateDown;
                    publishedState = publishedHits = -1;
                }
            }
        }
    }
}
