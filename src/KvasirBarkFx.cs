/*
 * Drives a demigod's purely visual dagger attack and the root binding that can follow it. Of
 * attaches one KvasirBarkFx per player. Play receives an event kind plus an optional target id and
 * moves through a small state machine: 1 forges the dagger with orbiting runes, 2 abandons it in
 * sparks, 3 starts the dash trail, 4 plants the dagger in the target, and 5 spawns RootWrap.
 * LateUpdate then bends the right arm toward a goal, seats the dagger at the hand, animates the
 * runes and disables itself once nothing is left to show. RootWrap is a standalone object that
 * follows its victim with binding spirals and staggered Bezier ropes, then sinks and destroys
 * itself once the victim compares equal to null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LoreAccurateDemigods
{
    // The living dagger of Runeskin Hand: held in the wielder's hand (visual-only, it owns no
    // gameplay), it forms between the palms, and when the demigod's blink connects it drives
    // in where the foe stood
    [DefaultExecutionOrder(10003)]
    internal class KvasirBarkFx : MonoBehaviour
    {
        /// <summary>
        /// Number of runes built per forge; Rune wraps the index over the available glyphs.
        /// </summary>
        private const int RuneCount = 7;

        private Player player;
        /// <summary>
        /// Set once in Awake; the bones stay null when the visual has no humanoid Animator, and
        /// LateUpdate then skips all posing.
        /// </summary>
        private Transform visual, rightArm, rightForeArm, rightHand;

        /// <summary>
        /// forging runs from kind 1 until kind 3 or Clear; dashing runs from kind 3 until kind 4 or
        /// Clear.
        /// </summary>
        private bool forging, dashing;
        /// <summary>
        /// Starting at -10 makes now - stabStart &lt; 0.45 false from the first frame, so a fresh
        /// component counts as idle.
        /// </summary>
        private float forgeStart = -10f, stabStart = -10f;
        private Character target;
        /// <summary>
        /// Owned here while held; kind 4 hands it to the target and nulls this field, so Clear and
        /// OnDestroy never destroy a planted dagger.
        /// </summary>
        private GameObject dagger;
        private TrailRenderer trail;
        private readonly List<GameObject> runes = new List<GameObject>();

        /// <summary>
        /// Get-or-add, so repeated calls for the same player share one component and its state.
        /// </summary>
        public static KvasirBarkFx Of(Player player)
        {
            KvasirBarkFx fx = player.GetComponent<KvasirBarkFx>();
            return fx != null ? fx : player.gameObject.AddComponent<KvasirBarkFx>();
        }

        private void Awake()
        {
            player = GetComponent<Player>();
            GameObject v = player.GetVisual();
            visual = v != null ? v.transform : null;
            Animator anim = v != null ? v.GetComponentInChildren<Animator>() : null;
            if (anim != null && anim.isHuman)
            {
                rightArm = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                rightForeArm = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
                rightHand = anim.GetBoneTransform(HumanBodyBones.RightHand);
            }
        }

        /// <summary>
        /// Setting enabled re-arms LateUpdate, which turns itself off when idle; c is null when the
        /// id is none or no instance is found.
        /// </summary>
        public void Play(int kind, ZDOID other)
        {
            enabled = true;
            Character c = other.IsNone() ? null
                : ZNetScene.instance?.FindInstance(other)?.GetComponent<Character>();

            switch (kind)
            {
                case 1:  // forge
                    // Clearing first means a repeated forge replaces the previous dagger and runes
                    // instead of leaving them behind.
                    Clear();
                    forging = true;
                    forgeStart = Time.time;
                    dagger = KvasirBarkArt.BuildDagger(null);
                    // Built nearly invisible; during forging LateUpdate grows it through emerge.
                    dagger.transform.localScale = Vector3.one * 0.01f;
                    for (int i = 0; i < RuneCount; i++) runes.Add(Rune(i));
                    break;
                case 2:  // forge abandoned (equip switch)
                    // Sparks are placed before Clear, because Clear destroys the dagger whose
                    // position they use.
                    if (dagger != null) Sparks(dagger.transform.position);
                    Clear();
                    break;
                case 3:  // the dash: trail, dagger streaks ahead
                    forging = false;
                    // The runes go away but the dagger stays in hand; with forging false, reach
                    // and emerge jump straight to 1.
                    ClearRunes();
                    dashing = true;
                    target = c;
                    Trail(true);
                    break;
                case 4:  // the knife drives in where the foe stood
                    dashing = false;
                    stabStart = Time.time;
                    target = c;
                    Trail(false);
                    // With no target or no dagger, the stab only produces 0.45 s of arm pose, and
                    // any dagger stays in the hand.
                    if (c != null && dagger != null)
                    {
                        // Flattened direction from the player to the target, used to place and
                        // orient the dagger.
                        Vector3 fwd = c.GetCenterPoint() - player.transform.position;
                        fwd.y = 0f;
                        // The fallback applies when the two are within 0.1 m horizontally (squared
                        // length 0.01).
                        fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : player.transform.forward;

                        // Example: a center point at height 1 and a radius of 0.5 give a point 0.3
                        // m back toward the player, at height 1.2.
                        Vector3 at = c.GetCenterPoint() - fwd * c.GetRadius() * 0.6f + Vector3.up * 0.2f;
                        // the dagger is the demigod's held weapon until the moment it lands,
                        // when it stays buried in the body
                        dagger.transform.SetParent(c.transform, true);
                        dagger.transform.position = at - fwd * 0.12f;
                        // The local up axis lies along fwd, the same axis LateUpdate points along
                        // aim while the dagger is held. The dagger is set 0.12 m back from at
                        // along fwd.
                        dagger.transform.rotation = Quaternion.LookRotation(Vector3.up, fwd);
                        dagger.AddComponent<Pulse>();
                        // From here on the dagger lives under the target's transform, so it goes
                        // when the target is destroyed.
                        dagger = null;
                        RuneSound.Play(NorseDemigods.Resources.SfxImpact1, at, 0.9f, 1.2f, 40f);
                        Sparks(at);
                    }
                    break;
                case 5:  // finisher: roots burst from the ground
                    // RootWrap runs on its own object and is independent of this component's
                    // state.
                    if (c != null) RootWrap.Spawn(c);
                    break;
            }
        }

        private void LateUpdate()
        {
            float now = Time.time;
            float forgeT = now - forgeStart;
            // The stab keeps the arm posed for 0.45 s after kind 4.
            bool active = forging || dashing || now - stabStart < 0.45f;

            // Idle means not forging, not dashing, past the stab window, with no held dagger and
            // no runes.
            if (!active && dagger == null && runes.Count == 0) { enabled = false; return; }
            if (visual == null || rightArm == null) return;

            Vector3 up = visual.up, fwd = visual.forward, right = visual.right;
            Vector3 shoulder = rightArm.position;
            // The arm eases in over the first 0.30 s of a forge, e.g. forgeT 0.15 gives SmoothStep
            // at 0.5, which is 0.5.
            float reach = forging ? Mathf.SmoothStep(0f, 1f, forgeT / 0.30f) : 1f;

            // Forging reaches across the body (the knife is fashioned between the palms);
            // the blink sweeps the arm out ahead in the direction of travel
            Vector3 goal;
            if (forging) goal = shoulder + right * 0.62f + fwd * 0.10f + up * 0.03f;
            else if (target != null)
            {
                Vector3 d = target.GetCenterPoint() - shoulder;
                // The goal is clamped to 0.65 m from the shoulder. A target 3 m away gives 0.65 m;
                // one 0.4 m away gives 0.4 m.
                goal = shoulder + d.normalized * Mathf.Min(0.65f, d.magnitude);
            }
            else goal = shoulder + fwd * 0.6f;

            if (active)
                PoseMath.Reach(rightArm, rightForeArm, rightHand, goal,
                    shoulder - up * 0.45f - fwd * 0.2f + right * 0.1f, fwd, reach);

            // the living dagger, held in the wielder's hand (visual-only)
            if (dagger != null && rightHand != null)
            {
                // The dagger stays at minimum scale for the first 0.5 s of forging, then eases to
                // full size by 1.5 s. At forgeT 1.0 its scale is 0.5. The Max keeps the scale from
                // reaching zero.
                float emerge = forging ? Mathf.SmoothStep(0f, 1f, (forgeT - 0.5f) / 1f) : 1f;
                dagger.transform.localScale = Vector3.one * Mathf.Max(0.01f, emerge);

                Vector3 aim = forging ? (up * 0.8f + right * 0.3f).normalized
                    : (goal - shoulder).normalized;
                // This only tests for a degenerate cross product: when aim is nearly parallel to
                // right, the squared length is 0.01 or less and fwd is used instead. The test's
                // sign does not matter, since only the magnitude is checked before the
                // opposite-order cross is taken.
                Vector3 side = Vector3.Cross(aim, right);
                side = side.sqrMagnitude > 0.01f ? Vector3.Cross(right, aim) : fwd;
                // Outside forging, side is flipped to keep it pointing upward-ish, so the blade
                // does not roll over as the aim swings.
                if (Vector3.Dot(side, up) < 0f && !forging) side = -side;

                // Held blade-up along the fist, seated just ahead of the wrist along the
                // knuckles' heading
                Vector3 headDir = rightForeArm != null
                    ? (rightHand.position - rightForeArm.position).normalized : aim;

                // Seated 7 cm past the wrist and 2 cm along aim; the local up follows aim and the
                // local forward follows side.
                dagger.transform.SetPositionAndRotation(
                    rightHand.position + headDir * 0.07f + aim * 0.02f,
                    Quaternion.LookRotation(side, aim));
            }

            // Runes exist only during forging, since kind 3 clears them, so this returns early at
            // all other times.
            UpdateRunes(forgeT);
        }

        /// <summary>
        /// The glyph index wraps with modulo, so glyphs repeat if there are fewer than RuneCount of
        /// them.
        /// </summary>
        private GameObject Rune(int i)
        {
            GameObject g = new GameObject("bark_rune");
            Vector2[][] strokes = RuneBolt.Glyphs[i % RuneBolt.Glyphs.Length];
            foreach (LineRenderer seg in KvasirCasts.Glyph(g.transform, strokes, 0.07f, 0.014f))
                seg.startColor = seg.endColor = KvasirBarkArt.RuneLight;
            return g;
        }

        private void UpdateRunes(float t)
        {
            if (runes.Count == 0 || rightHand == null) return;
            // Runes gather into the hand over 1.5 s of forging.
            float gather = Mathf.Clamp01(t / 1.5f);
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;

            for (int i = 0; i < runes.Count; i++)
            {
                // Runes start evenly spaced at 2π/count. Their shared phase advances by t times a
                // factor that rises from 2 to 6 as they gather, so they whirl faster as they close
                // in.
                float ang = i * Mathf.PI * 2f / runes.Count + t * (2f + 4f * gather);
                // The orbit radius falls from 0.79 m to 0.04 m. At t 0.75, gather is 0.5 and the
                // radius is 0.75·0.75+0.04, about 0.60 m.
                float rad = 0.75f * (1f - gather * gather) + 0.04f;
                Vector3 local = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang * 0.7f) * 0.5f,
                    Mathf.Sin(ang)) * rad;
                GameObject g = runes[i];
                // Each rune starts 0.15 m above the hand and that offset fades to zero; the
                // vertical wobble comes from sin(ang·0.7)·0.5.
                g.transform.position = rightHand.position + local + Vector3.up * 0.15f * (1f - gather);
                if (cam != null) g.transform.rotation =
                    Quaternion.LookRotation(g.transform.position - cam.position);
                // Scale shrinks from 1 to 0.3 as the runes gather.
                g.transform.localScale = Vector3.one * (1f - gather * 0.7f);
            }
        }

        private void ClearRunes()
        {
            // Entries that are already destroyed are skipped.
            foreach (GameObject g in runes) if (g != null) Destroy(g);
            runes.Clear();
        }

        /// <summary>
        /// Shared by forge start, abandon and OnDestroy. It does not touch stabStart, so a stab
        /// window in progress still runs out.
        /// </summary>
        private void Clear()
        {
            forging = false;
            dashing = false;
            target = null;
            ClearRunes();
            Trail(false);
            if (dagger != null) { Destroy(dagger); dagger = null; }
        }

        /// <summary>
        /// Calling with the current state does nothing, so repeated on or off calls are harmless.
        /// </summary>
        private void Trail(bool on)
        {
            if (on && trail == null)
            {
                GameObject t = new GameObject("bark_trail");
                t.transform.SetParent(transform, false);
                // A child of the player, 1.1 m up, so the trail follows the body through the dash.
                t.transform.localPosition = Vector3.up * 1.1f;
                trail = t.AddComponent<TrailRenderer>();
                trail.sharedMaterial = KvasirBarkArt.Glow();
                trail.time = 0.35f;
                trail.startWidth = 0.9f;
                trail.endWidth = 0f;
                trail.startColor = new Color(KvasirBarkArt.RuneLight.r, KvasirBarkArt.RuneLight.g,
                    KvasirBarkArt.RuneLight.b, 0.7f);
                trail.endColor = new Color(KvasirBarkArt.RuneLight.r, KvasirBarkArt.RuneLight.g,
                    KvasirBarkArt.RuneLight.b, 0f);
                trail.shadowCastingMode = ShadowCastingMode.Off;
            }
            else if (!on && trail != null)
            {
                trail.emitting = false;
                // Emission stops and the object is destroyed 0.5 s later, letting the 0.35 s trail
                // fade rather than vanish.
                Destroy(trail.gameObject, 0.5f);
                trail = null;
            }
        }

        private static void Sparks(Vector3 at)
        {
            GameObject g = new GameObject("bark_sparks");
            g.transform.position = at;
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            // Stopped and cleared first, so the settings below apply before anything is emitted.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
            main.startColor = KvasirBarkArt.RuneLight;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            var emission = ps.emission;
            // Emission is off, so the only particles are the single burst of 40 from Emit; the 1.5
            // s destroy outlasts the longest 0.7 s lifetime.
            emission.enabled = false;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.1f;
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = BookPose.SoftMaterial();
            ps.Play();
            ps.Emit(40);
            Destroy(g, 1.5f);
        }

        private void OnDestroy()
        {
            // Removes the runes, the trail and any held dagger; a dagger already planted in a
            // target is not touched.
            Clear();
        }

        // The knife, its light pulsing as it rests in the body
        private class Pulse : MonoBehaviour
        {
            private Light glow;
            private void Start() { glow = GetComponentInChildren<Light>(); }
            private void Update()
            {
                if (glow != null)
                {
                    // Intensity swings between 1.0 and 4.0 at 6 rad/s, about one pulse per 1.05 s.
                    glow.intensity = 2.5f + 1.5f * Mathf.Sin(Time.time * 6f);
                    glow.range = 4f;
                }
            }
        }
    }

    // Root Wrap: writhing bark ropes rise around the foe and bind it fast, and once the body
    // is gone they draw down into the ground. Pure cosmetics
    internal class RootWrap : MonoBehaviour
    {
        private const int Binding = 10;     // ropes lashed at the body as it goes down
        private const int Climbing = 18;    // ropes that climb in from the ring
        /// <summary>
        /// Vertices per rope, for both binding and climbing ropes.
        /// </summary>
        private const int Points = 18;
        private const float ClimbFrom = 0.12f;
        private const float ClimbSpread = 1.5f;
        private const float ClimbGrow = 0.55f;   // each rope's own climb time
        private const float SinkTime = 1.1f;

        private Character victim;
        private Vector3 foot;
        private float groundY, height, radius, start;
        /// <summary>
        /// -1 means the victim is still present; otherwise this holds the time it disappeared,
        /// which starts the sink.
        /// </summary>
        private float gone = -1f;
        private Light glow;

        /// <summary>
        /// Parallel lists: bindPhase matches binding by index, and anchors, grips, arches, widths
        /// and burst match climbing.
        /// </summary>
        private readonly List<LineRenderer> binding = new List<LineRenderer>();
        private readonly List<float> bindPhase = new List<float>();

        private readonly List<LineRenderer> climbing = new List<LineRenderer>();
        private readonly List<Vector3> anchors = new List<Vector3>();
        private readonly List<float> grips = new List<float>();
        private readonly List<float> arches = new List<float>();
        private readonly List<float> widths = new List<float>();
        private readonly List<bool> burst = new List<bool>();

        /// <summary>
        /// Fields are assigned here before Start runs, which is why the ropes are built in Start
        /// instead of Awake. Height comes from the collider bounds when the collider is enabled,
        /// otherwise 2 m; radius is at least 0.4.
        /// </summary>
        public static void Spawn(Character victim)
        {
            RootWrap w = new GameObject("root_wrap").AddComponent<RootWrap>();
            w.victim = victim;
            w.foot = victim.transform.position;
            w.groundY = w.foot.y;
            Collider col = victim.GetCollider();
            w.height = col != null && col.enabled ? col.bounds.size.y : 2f;
            w.radius = Mathf.Max(0.4f, victim.GetRadius());
            w.start = Time.time;

            DustCloud.Spawn(w.foot, w.radius * 2f);
            RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, w.foot, 0.6f, 0.8f, 40f);
        }

        private LineRenderer Root(Material bark)
        {
            LineRenderer span = Combat.CreateLine(transform, "root", Points);
            span.sharedMaterial = bark;
            span.textureMode = LineTextureMode.Tile;
            span.generateLightingData = true;
            span.startColor = span.endColor = Color.white;
            span.widthCurve = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.6f, 0.7f), new Keyframe(1f, 0.12f));
            span.shadowCastingMode = ShadowCastingMode.On;
            // With zero positions the rope draws nothing until Update fills it.
            span.positionCount = 0;  // hidden until its moment
            return span;
        }

        private void Start()
        {
            Material bark = KvasirBarkArt.Bark();
            // Rope size follows body size, clamped: radius 0.4 gives 0.8, and radius 1.5 gives 2.
            float scale = Mathf.Clamp(radius / 0.6f, 0.8f, 2f);

            // the ropes already wound about the body when it goes down
            for (int i = 0; i < Binding; i++)
            {
                binding.Add(Root(bark));
                // Binding phases are spaced 2π/10 apart, with up to ±0.25 rad of jitter.
                bindPhase.Add(i * Mathf.PI * 2f / Binding + Random.Range(-0.25f, 0.25f));
            }

            // The climbers erupt in a spread of roots around the ring
            for (int i = 0; i < Climbing; i++)
            {
                // Each rope's angle advances about 2.4 rad (roughly 137.5°), so successive ropes
                // land far apart around the ring.
                float ang = i * 2.39996f + Random.Range(-0.2f, 0.2f);
                float rad = radius + Random.Range(0.9f, 2.6f) * scale;
                Vector3 anchor = foot + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * rad;
                anchor.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(anchor)
                    : groundY;
                // The anchor falls back to the victim's foot height when there is no zone system
                // or the ground lies more than 1.5 m off, e.g. below a ledge.
                if (Mathf.Abs(anchor.y - groundY) > 1.5f) anchor.y = groundY;

                climbing.Add(Root(bark));
                anchors.Add(anchor);
                grips.Add(Random.Range(0.25f, 0.85f));
                arches.Add(Random.Range(0.7f, 1.6f));
                widths.Add(Random.Range(0.13f, 0.24f) * scale);
                burst.Add(false);
            }

            glow = new GameObject("roots_light").AddComponent<Light>();
            glow.transform.SetParent(transform, false);
            glow.type = LightType.Point;
            glow.color = KvasirBarkArt.RuneLight;
            glow.shadows = LightShadows.None;
            glow.intensity = 0f;
        }

        // The ropes follow the victim; once the body is gone the loops cinch at the last
        // spot and sink
        private void Update()
        {
            float now = Time.time;
            // Follows the victim while it exists. The first frame it is gone freezes foot, records
            // gone, and plays dust and sound once.
            if (victim != null) foot = victim.transform.position;
            else if (gone < 0f)
            {
                gone = now;
                DustCloud.Spawn(new Vector3(foot.x, groundY, foot.z), radius * 2.5f);
                RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, foot, 0.7f, 0.6f, 45f);
            }

            float age = now - start;
            // Sinking takes 1.1 s and the drop eases in quadratically to 2.5 m. At 0.55 s, sink is
            // 0.5 and drop is 0.625 m. The object is destroyed at full sink.
            float sink = gone < 0f ? 0f : Mathf.Clamp01((now - gone) / SinkTime);
            if (sink >= 1f) { Destroy(gameObject); return; }
            float drop = sink * sink * 2.5f;
            // pull dims the glow from age 0.9 s to 2.9 s, independent of the sink.
            float pull = Mathf.Clamp01((age - 0.9f) / 2f);

            // The glow, pulsing and fading
            glow.transform.position = foot + Vector3.up * height * 0.6f;
            glow.intensity = (0.8f + 0.6f * Mathf.Sin(age * 9f)) * (1f - pull) * (1f - sink);
            glow.range = 2.5f;

            // The cocoon winds itself tight over the first 0.35 s.
            float tight = Mathf.SmoothStep(0f, 1f, age / 0.35f);

            // The cocoon at the body, woven and tightening about it
            for (int r = 0; r < binding.Count; r++)
            {
                LineRenderer rope = binding[r];
                float phase = bindPhase[r];
                // Alternate ropes twist in opposite directions, so the spirals cross.
                float dir = r % 2 == 0 ? 1f : -1f;
                // Each rope is drawn to between 70% and 100% of its length, times tight, so the
                // ends stagger.
                float full = Mathf.Clamp01(tight * (0.85f + 0.15f
                    * Mathf.Sin(phase * 3f)));

                rope.positionCount = Points;
                for (int i = 0; i < Points; i++)
                {
                    float t = i / (float)(Points - 1) * full;
                    float twist = phase + t * 3.2f * dir;
                    // The loop radius narrows from 1.08 to 0.78 times radius toward the top, with
                    // a small 4% breathing ripple.
                    float rr = radius * (1.08f - 0.3f * t) * (1f + 0.04f
                        * Mathf.Sin(now * 7f + phase * 2f));
                    // Ropes start 0.25 m below the foot and reach up to 95% of the body's height.
                    float y = -0.25f + t * height * 0.95f - drop;
                    rope.SetPosition(i, foot + new Vector3(Mathf.Cos(twist) * rr, y,
                        Mathf.Sin(twist) * rr));
                }
                // Width scales with body size, clamped to 0.8–1.8, and thins to 30% while sinking.
                rope.widthMultiplier = 0.10f * Mathf.Clamp(radius / 0.6f, 0.8f, 1.8f)
                    * (1f - sink * 0.7f);
            }

            // The climb: each rope is its own bezier rising from spread anchor to grip point,
            // so they fan out wide and converge instead of marching as a blob
            for (int i = 0; i < climbing.Count; i++)
            {
                LineRenderer rope = climbing[i];
                // ClimbSpread is a time spread: ropes are born evenly from 0.12 s to about
                // 1.54 s, e.g. rope 9 of 18 starts at 0.87 s and is fully grown 0.55 s later.
                float born = ClimbFrom + ClimbSpread * i / climbing.Count;
                float grow = Mathf.Clamp01((age - born) / ClimbGrow);
                // Ropes not yet born stay hidden, with zero positions from Root.
                if (grow <= 0f) continue;

                Vector3 anchor = anchors[i];
                if (!burst[i])
                {
                    burst[i] = true;
                    // Fires once per rope when it first appears: dust for every third rope, sound
                    // for every fourth (ropes 0, 4, 8, 12, 16).
                    if (i % 3 == 0) DustCloud.Spawn(anchor, 0.9f);
                    if (i % 4 == 0)
                        RuneSound.Play(NorseDemigods.Resources.SfxImpact1, anchor, 0.25f,
                            Random.Range(0.5f, 0.65f), 25f);
                }
                // Ease-out on growth, e.g. a raw 0.5 becomes 0.75.
                grow = 1f - (1f - grow) * (1f - grow);

                Vector3 dir = anchor - foot;
                dir.y = 0f;
                Vector3 outward = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
                // The end point sits on the body at a random fraction of its height. The start
                // sits 0.5 m underground, so the rope emerges from the soil.
                Vector3 p3 = foot + outward * radius * 0.8f + Vector3.up * height * grips[i];
                Vector3 p0 = anchor + Vector3.down * 0.5f;
                Vector3 p1 = anchor + Vector3.up * arches[i] + outward * 0.15f;
                Vector3 p2 = p3 + outward * 0.7f + Vector3.up * 0.45f * arches[i];

                rope.positionCount = Points;
                for (int j = 0; j < Points; j++)
                {
                    // Sampling t only up to grow makes the rope lengthen along the curve instead
                    // of scaling.
                    float t = j / (float)(Points - 1) * grow;
                    float o = 1f - t;
                    // Cubic Bezier from p0 through p1 and p2 to p3.
                    Vector3 pt = o * o * o * p0 + 3f * o * o * t * p1
                        + 3f * o * t * t * p2 + t * t * t * p3;
                    // writhe laterally while the rope is still climbing
                    pt += new Vector3(Mathf.Sin(now * 8f + i), 0f, Mathf.Cos(now * 7f + i * 1.3f))
                        * 0.05f * (1f - grow);
                    pt.y -= drop;
                    rope.SetPosition(j, pt);
                }
                // Stored per-rope width, thinned to 30% while sinking.
                rope.widthMultiplier = widths[i] * (1f - sink * 0.7f);
            }
        }
    }
}
