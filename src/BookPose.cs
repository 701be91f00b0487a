/*
 * Puts a player into a floating reading pose: it lifts the model, turns the arm bones to hold an
 * open book, and surrounds the figure with rays, rising runes, orbiting wisps, coloured mist and
 * harp sounds. Callers get the component with Get and drive it through Set and SetRitual; each
 * frame LateUpdate eases a shared weight toward the requested state, and that weight scales the
 * lift, arm rotation, book size and wisp colours. When the weight reaches zero and no runes
 * remain, LateUpdate removes the visuals, restores the model and disables the component until Set
 * or SetRitual enables it again. Wisps, rays and new runes are skipped for other players' figures
 * more than 60 m from the main camera.
 */
using System.Collections.Generic;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Reading pose: floats the figure, holds an open book, and surrounds it
    /// with runes, wisps and mist.
    /// </summary>
    [DefaultExecutionOrder(10004)]
    internal class BookPose : MonoBehaviour
    {
        /// <summary>
        /// Height in metres the model rises at full weight. The arm, book, wisp and fallback hand
        /// positions also use it, so they follow the raised body.
        /// </summary>
        private const float Lift = 0.75f;
        /// <summary>
        /// Bone transforms stay null unless the model has a humanoid Animator, and Aim does nothing
        /// for a null bone.
        /// </summary>
        private Transform leftArm, leftForeArm, leftHand;
        private Transform rightArm, rightForeArm, rightHand;
        private Transform visual;
        /// <summary>
        /// Rest local position captured in Awake. It is written back when the pose fully fades out
        /// or the component is destroyed.
        /// </summary>
        private Vector3 visualPosition;
        private GameObject book;
        private ParticleSystem mist;
        private bool on;
        /// <summary>
        /// Blend factor from 0 to 1 that moves toward on at 2.5 per second, so a full fade in or
        /// out takes 0.4 s.
        /// </summary>
        private float weight;
        private float nextGlyph;
        /// <summary>
        /// Parallel lists: rays[i] is drawn along rayDirections[i], so they are filled and cleared
        /// together.
        /// </summary>
        private readonly List<LineRenderer> rays = new List<LineRenderer>();
        private readonly List<Vector3> rayDirections = new List<Vector3>();
        private const int RayCount = 10;
        /// <summary>
        /// Shared by every instance and built once by SoftMaterial.
        /// </summary>
        private static Material softMaterial;
        /// <summary>
        /// Runes still in flight. Teardown and self-disable wait until this list is empty.
        /// </summary>
        private readonly List<Glyph> glyphs = new List<Glyph>();
        private bool ritual;
        /// <summary>
        /// Moves toward ritual at 3 per second and blends the arms and book between the holding
        /// pose and the raised pose.
        /// </summary>
        private float ritualWeight;
        private AudioSource harp;
        private const int WispCount = 14;
        private GameObject wispRoot;
        private readonly List<Wisp> wisps = new List<Wisp>();
        private float nextChime;
        /// <summary>
        /// Camera distance in metres past which other players' figures skip detail. It is compared
        /// as a square (3600).
        /// </summary>
        private const float DetailRange = 60f;

        /// <summary>
        /// One rune flying outward from the feet. Age sets its fade and removes it at 2.4 s.
        /// </summary>
        private class Glyph
        {
            public GameObject Object;
            public LineRenderer[] Lines;
            public Vector3 Direction;
            public float Age;
            public float Hue;
        }

        /// <summary>
        /// One orbiting glyph. Seed picks its own region of Perlin noise, Hue its base colour and
        /// Spin its roll in degrees per second.
        /// </summary>
        private class Wisp
        {
            public Transform Transform;
            public List<LineRenderer> Halo;
            public List<LineRenderer> Core;
            public TrailRenderer Trail;
            public Vector3 Seed;
            public float Hue;
            public float Spin;
        }

        /// <summary>
        /// Reuses the component already on the player or adds one, so each player has at most one
        /// instance.
        /// </summary>
        public static BookPose Get(Player player)
        {
            BookPose current = player.GetComponent<BookPose>();
            return current != null ? current : player.gameObject.AddComponent<BookPose>();
        }

        /// <summary>
        /// Without a visual the float is skipped. Without a humanoid Animator the arms stay null
        /// and only the book, effects and float run.
        /// </summary>
        private void Awake()
        {
            GameObject model = GetComponent<Player>().GetVisual();
            visual = model != null ? model.transform : null;
            if (visual != null)
            {
                visualPosition = visual.localPosition;
            }
            Animator animator = model != null ? model.GetComponentInChildren<Animator>() : null;
            if (animator != null && animator.isHuman)
            {
                leftArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                leftForeArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
                rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                rightForeArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            }
        }

        /// <summary>
        /// The root is a new scene object, not a child of the player, so UpdateWisps sets every
        /// wisp's world position each frame. Glyph shapes cycle with i % Glyphs.Length, so they
        /// repeat when there are fewer glyph shapes than wisps.
        /// </summary>
        private void BuildWisps()
        {
            wispRoot = new GameObject("reading_wisps");
            for (int i = 0; i < WispCount; i++)
            {
                GameObject holder = new GameObject("wisp");
                holder.transform.SetParent(wispRoot.transform, false);
                Vector2[][] strokes = RuneBolt.Glyphs[i % RuneBolt.Glyphs.Length];
                // Two passes, like the Kvasir fist bolt: a soft halo and a hot
                // core per glyph, now colored like the seer's runes.
                Wisp wisp = new Wisp
                {
                    Transform = holder.transform,
                    Halo = KvasirCasts.Glyph(holder.transform, strokes, 0.09f, 0.06f),
                    Core = KvasirCasts.Glyph(holder.transform, strokes, 0.09f, 0.018f),
                    Seed = new Vector3(UnityEngine.Random.Range(0f, 100f), UnityEngine.Random.Range(0f, 100f), UnityEngine.Random.Range(0f, 100f)),
                    Hue = UnityEngine.Random.value,
                    Spin = UnityEngine.Random.Range(-120f, 120f)
                };
                // Trails need the shared line material. Without it Trail stays null, and
                // UpdateWisps checks for that.
                if (Combat.LineMaterial != null)
                {
                    TrailRenderer trail = holder.AddComponent<TrailRenderer>();
                    trail.sharedMaterial = Combat.LineMaterial;
                    trail.time = 0.35f;
                    trail.startWidth = 0.05f;
                    trail.endWidth = 0f;
                    trail.minVertexDistance = 0.05f;
                    trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    wisp.Trail = trail;
                }
                wisps.Add(wisp);
            }
        }

        /// <summary>
        /// Keeps running during fade-out as well as while reading, so the wisps collapse and dim
        /// with eased and weight.
        /// </summary>
        private void UpdateWisps(float eased)
        {
            if (wispRoot == null)
            {
                return;
            }
            float time = Time.time;
            // Wisps centre on a point 1.15 m above the feet plus the current lift, roughly at head
            // height of the raised figure.
            Vector3 origin = transform.position + Vector3.up * (1.15f + Lift * eased);
            Camera camera = Camera.main;
            for (int i = 0; i < wisps.Count; i++)
            {
                Wisp wisp = wisps[i];
                // Per-wisp noise drives a shell around the face: ranging from
                // the nose out past the fists, in every direction.
                float nx = Mathf.PerlinNoise(wisp.Seed.x + time * 0.55f, wisp.Seed.y) * 2f - 1f;
                float ny = Mathf.PerlinNoise(wisp.Seed.y + time * 0.5f, wisp.Seed.z) * 2f - 1f;
                float nz = Mathf.PerlinNoise(wisp.Seed.z + time * 0.55f, wisp.Seed.x) * 2f - 1f;
                // Mapped noise spans about -1 to 1, giving a shell about ±1.7 m across and ±1.1 m
                // up and down.
                Vector3 offset = new Vector3(nx * 1.7f, ny * 1.1f, nz * 1.7f);
                // Never beside the head: a horizontal minimum radius keeps the
                // wisps out of the player's own field of view.
                Vector3 flat = new Vector3(offset.x, 0f, offset.z);
                // For example, a flat offset of (0.3, 0, 0.4) has length 0.5. It is pushed out to
                // (0.33, 0, 0.44), and its height is kept. A zero offset falls back to straight
                // ahead.
                if (flat.magnitude < 0.55f)
                {
                    flat = (flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward) * 0.55f;
                    offset = new Vector3(flat.x, offset.y, flat.z);
                }
                // Scaling by eased pulls the shell into the centre while fading. The 0.05 floor
                // keeps the offset from reaching zero at weight 0.
                wisp.Transform.position = origin + offset * Mathf.Max(0.05f, eased);
                // Each wisp faces along the camera's view, then rolls around that axis by Spin
                // degrees per second.
                Quaternion face = camera != null
                    ? Quaternion.LookRotation(camera.transform.forward)
                    : Quaternion.identity;
                wisp.Transform.rotation = face * Quaternion.Euler(0f, 0f, time * wisp.Spin);
                // Every wisp breathes on its own phase: size is the whole shape.
                float breathe = 0.65f + 0.35f * Mathf.Sin(time * 5f + i * 1.9f);
                float hue = wisp.Hue + time * 0.2f;
                KvasirCasts.SetColor(wisp.Halo, KvasirCasts.Hue(hue, 0.35f * breathe * weight, 0.6f));
                KvasirCasts.SetColor(wisp.Core, KvasirCasts.Hue(hue, 0.95f * breathe * weight, 0.25f));
                if (wisp.Trail != null)
                {
                    Color trailColor = KvasirCasts.Hue(hue, 0.5f * weight, 0.5f);
                    wisp.Trail.startColor = trailColor;
                    // The trail colour fades to fully transparent at its tail.
                    wisp.Trail.endColor = new Color(trailColor.r, trailColor.g, trailColor.b, 0f);
                }
            }
            // Long, slow, scattered: a struck harp string at random intervals.
            if (on && time >= nextChime)
            {
                // Chimes come only while on is true, at a random gap of 1.5 to 3.5 s, from a
                // random wisp's position.
                nextChime = time + UnityEngine.Random.Range(1.5f, 3.5f);
                Wisp picked = wisps[UnityEngine.Random.Range(0, wisps.Count)];
                RuneSound.Play(
                    UnityEngine.Random.value < 0.5f
                        ? NorseDemigods.Resources.SfxHarpStrike1
                        : NorseDemigods.Resources.SfxHarpStrike2,
                    picked.Transform.position, 0.2f, UnityEngine.Random.Range(1.2f, 1.7f), 20f);
            }
        }

        private float nextNearCheck;
        private Player reader;
        /// <summary>
        /// Starts true, so details show until the first distance check.
        /// </summary>
        private bool nearCached = true;

        /// <summary>
        /// Other players' figures are re-checked at most every 0.5 s against the main camera and
        /// the cached answer is used in between. With no main camera the figure counts as near.
        /// </summary>
        private bool IsNear()
        {
            if (reader == null)
            {
                reader = GetComponent<Player>();
            }
            // The local player's own wisps are never culled.
            if (ReferenceEquals(reader, Player.m_localPlayer))
            {
                return true;
            }
            if (Time.time >= nextNearCheck)
            {
                nextNearCheck = Time.time + 0.5f;
                Camera camera = Camera.main;
                nearCached = camera == null
                    || (camera.transform.position - transform.position).sqrMagnitude < DetailRange * DetailRange;
            }
            return nearCached;
        }

        /// <summary>
        /// Clears the reference and the list, so the repeated calls made on every resting frame and
        /// from OnDestroy find nothing left to remove.
        /// </summary>
        private void DestroyWisps()
        {
            if (wispRoot != null)
            {
                UnityEngine.Object.Destroy(wispRoot);
            }
            wispRoot = null;
            wisps.Clear();
        }

        /// <summary>
        /// Only sets the request. ritualWeight rises only while on is true as well, and Set(false)
        /// clears the flag. Re-enabling restarts LateUpdate if it had switched itself off.
        /// </summary>
        public void SetRitual(bool value)
        {
            ritual = value;
            enabled = true;
        }

        /// <summary>
        /// Sounds play only when the state actually changes, so repeated calls with the same value
        /// are silent. A previous harp loop is faded before a new one starts.
        /// </summary>
        public void Set(bool reading)
        {
            if (reading && !on)
            {
                RuneSound.Play(NorseDemigods.Resources.SfxHolyConjuration, transform, 0.7f, 1f, 40f);
                RuneSound.Play(NorseDemigods.Resources.SfxPullUpwards, transform, 0.55f, 1f, 40f);
                RuneSound.FadeOut(harp, 0.1f);
                harp = RuneSound.Loop(NorseDemigods.Resources.SfxHarpLoop, transform, 0.18f, 1f, 25f);
            }
            else if (!reading && on)
            {
                RuneSound.Play(NorseDemigods.Resources.SfxWindMystic, transform, 0.5f, 1.1f, 40f);
                RuneSound.Play(NorseDemigods.Resources.SfxDisenchant, transform, 0.35f, 1.2f, 40f);
                RuneSound.FadeOut(harp, 0.8f);
                harp = null;
            }
            on = reading;
            if (!reading)
            {
                ritual = false;
            }
            // Always re-enabled, because LateUpdate disables the component once it is fully at
            // rest.
            enabled = true;
            // The book, mist and wisps are built only when missing. If reading resumes during a
            // fade-out, the ones still alive are reused.
            if (reading && book == null)
            {
                book = BookModel.BuildOpen(transform);
                BuildRays();
            }
            if (reading && mist == null)
            {
                mist = CreateMist();
            }
            if (reading && wispRoot == null)
            {
                BuildWisps();
            }
            if (mist != null)
            {
                if (reading)
                {
                    mist.Play();
                }
                else
                {
                    // Only emission stops, so existing mist particles finish their lifetime.
                    mist.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        /// <summary>
        /// Runs after animation each frame, so the arm rotations are applied on top of the animated
        /// pose.
        /// </summary>
        private void LateUpdate()
        {
            float delta = Time.deltaTime;
            weight = Mathf.MoveTowards(weight, on ? 1f : 0f, delta * 2.5f);
            // Runes age before the rest check, so they keep flying and fading after the pose ends.
            // Disabling waits for them.
            UpdateGlyphs(delta);

            // Resting: restore the figure and drop the book.
            if (weight <= 0f && !on)
            {
                if (visual != null)
                {
                    visual.localPosition = visualPosition;
                }
                if (book != null)
                {
                    // Rays are children of the book and go with it, so only the lists need
                    // clearing.
                    UnityEngine.Object.Destroy(book);
                    rays.Clear();
                    rayDirections.Clear();
                }
                DestroyWisps();
                if (glyphs.Count == 0)
                {
                    if (mist != null)
                    {
                        // The mist gets 3 s to let its last particles fade before it is removed.
                        UnityEngine.Object.Destroy(mist.gameObject, 3f);
                        mist = null;
                    }
                    enabled = false;
                }
                return;
            }

            Vector3 forward = transform.forward;
            Vector3 right = transform.right;
            Vector3 up = Vector3.up;
            // SmoothStep eases the linear weight. For example, a weight of 0.25 gives 0.156 and
            // 0.5 gives 0.5.
            float eased = Mathf.SmoothStep(0f, 1f, weight);

            // The figure floats clear of the ground.
            if (visual != null)
            {
                // Bob is ±0.07 m with a period of about 2.9 s, scaled to zero as the pose fades.
                float bob = Mathf.Sin(Time.time * 2.2f) * 0.07f * eased;
                // The world up offset is converted into the parent's local space, so the lift
                // stays vertical even when the parent is rotated or scaled.
                visual.localPosition = visualPosition + visual.parent.InverseTransformVector(up * (Lift * eased + bob));
            }

            // Distant readers skip the wisps, rays and new glyphs.
            bool near = IsNear();
            // The active state is written only when it changes.
            if (wispRoot != null && wispRoot.activeSelf != near)
            {
                wispRoot.SetActive(near);
            }
            if (near)
            {
                UpdateWisps(eased);
            }

            // ritualWeight falls back to zero whenever reading stops, even if the ritual flag was
            // still set.
            ritualWeight = Mathf.MoveTowards(ritualWeight, ritual && on ? 1f : 0f, delta * 3f);
            float ceremony = Mathf.SmoothStep(0f, 1f, ritualWeight);

            // Arms hold THE BOOK out front; the ritual raises them overhead.
            Aim(leftArm, leftForeArm, Vector3.Slerp(forward * 0.55f - up * Lift - right * 0.15f, up - right * 0.35f + forward * 0.1f, ceremony));
            Aim(leftForeArm, leftHand, Vector3.Slerp(forward + up * 0.35f + right * 0.55f, up + right * 0.3f, ceremony));
            Aim(rightArm, rightForeArm, Vector3.Slerp(forward * 0.55f - up * Lift + right * 0.15f, up + right * 0.35f + forward * 0.1f, ceremony));
            Aim(rightForeArm, rightHand, Vector3.Slerp(forward + up * 0.35f - right * 0.55f, up - right * 0.3f, ceremony));

            // The book floats with them, blown open at waist height.
            if (book != null)
            {
                // Without hand bones the book sits at an estimated hand point 1.2 m up and 0.42 m
                // forward of the lifted body.
                Vector3 handsCenter = leftHand != null && rightHand != null
                    ? (leftHand.position + rightHand.position) * 0.5f
                    : transform.position + up * (1.2f + Lift * eased) + forward * 0.42f;
                Vector3 openAhead = handsCenter + up * 0.06f + forward * 0.04f;
                // Ahead and above at head height, pages up toward the player
                // rather than long-edged toward them.
                Vector3 ritualPosition = transform.position + up * (1.35f + Lift * eased + Mathf.Sin(Time.time * 1.7f) * 0.05f) + forward * 0.65f;
                book.transform.position = Vector3.Lerp(openAhead, ritualPosition, ceremony);
                // The book is pitched back 40 degrees when held and 70 degrees in the ritual,
                // which turns the pages up toward the reader.
                book.transform.rotation = Quaternion.LookRotation(forward, up) * Quaternion.Euler(Mathf.Lerp(-40f, -70f, ceremony), 0f, 0f);
                // Scale grows and shrinks with weight, with a 0.01 floor so it never reaches zero.
                book.transform.localScale = Vector3.one * Mathf.Max(0.01f, weight);
                if (near)
                {
                    UpdateRays();
                }
            }
            // One rune every 0.3 s, with a 2.4 s life, keeps about eight in flight per near
            // reader.
            if (on && near && Time.time >= nextGlyph)
            {
                nextGlyph = Time.time + 0.3f;
                SpawnGlyph();
            }
            if (mist != null)
            {
                mist.transform.position = transform.position + up * 0.15f;
            }
        }

        /// <summary>
        /// Must run after the book exists, because the rays are its children. If line creation
        /// fails, building stops with both lists still the same length.
        /// </summary>
        private void BuildRays()
        {
            rays.Clear();
            rayDirections.Clear();
            for (int i = 0; i < RayCount; i++)
            {
                LineRenderer line = Combat.CreateLine(book.transform, "book_ray", 2);
                if (line == null)
                {
                    return;
                }
                line.useWorldSpace = false;
                line.startWidth = 0.07f;
                line.endWidth = 0f;
                line.numCapVertices = 0;
                // Rays are spread about 36 degrees apart, each shifted by up to ±12 degrees.
                float angle = i * 360f / RayCount + UnityEngine.Random.Range(-12f, 12f);
                Vector3 direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                // The horizontal part is scaled by 0.4 to 0.9 before adding up, so each ray rises
                // at about 48 to 68 degrees from horizontal.
                direction = (direction * UnityEngine.Random.Range(0.4f, 0.9f) + Vector3.up).normalized;
                rays.Add(line);
                rayDirections.Add(direction);
            }
        }

        // Rays rise from the page: length and alpha pulse on each ray's own phase.
        private void UpdateRays()
        {
            // Rays are in the book's local space, so they move, turn and scale with it.
            for (int i = 0; i < rays.Count; i++)
            {
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 3.1f + i * 1.7f);
                float length = Mathf.Lerp(0.35f, 0.9f, pulse);
                rays[i].SetPosition(0, Vector3.up * 0.02f);
                rays[i].SetPosition(1, Vector3.up * 0.02f + rayDirections[i] * length);
                rays[i].startColor = new Color(1f, 0.88f, 0.5f, Mathf.Lerp(0.25f, 0.75f, pulse));
                rays[i].endColor = new Color(1f, 0.95f, 0.75f, 0f);
            }
        }

        /// <summary>
        /// Runes start 0.4 m out at a random yaw, just above the feet, and UpdateGlyphs moves them
        /// outward along that direction.
        /// </summary>
        private void SpawnGlyph()
        {
            Vector2[][] strokes = RuneBolt.Glyphs[UnityEngine.Random.Range(0, RuneBolt.Glyphs.Length)];
            GameObject rune = new GameObject("reading_rune");
            float angle = UnityEngine.Random.Range(0f, 360f);
            Vector3 direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            rune.transform.position = transform.position + Vector3.up * 0.06f + direction * 0.4f;
            // Pointing the forward axis down lays the stroke plane flat, with the glyph's up
            // pointing away from the body.
            rune.transform.rotation = Quaternion.LookRotation(Vector3.down, direction);
            List<LineRenderer> lines = new List<LineRenderer>();
            foreach (Vector2[] stroke in strokes)
            {
                // A stroke whose line cannot be created is skipped, so Lines can hold fewer
                // entries than the glyph has strokes.
                LineRenderer line = Combat.CreateLine(rune.transform, "rune_stroke", stroke.Length);
                if (line == null)
                {
                    continue;
                }
                line.useWorldSpace = false;
                line.startWidth = line.endWidth = 0.05f;
                for (int p = 0; p < stroke.Length; p++)
                {
                    line.SetPosition(p, new Vector3(stroke[p].x * 0.3f, stroke[p].y * 0.3f, 0f));
                }
                lines.Add(line);
            }
            glyphs.Add(new Glyph { Object = rune, Lines = lines.ToArray(), Direction = direction, Hue = UnityEngine.Random.value });
        }

        private void UpdateGlyphs(float dt)
        {
            // Runs backwards so RemoveAt does not skip the next entry.
            for (int i = glyphs.Count - 1; i >= 0; i--)
            {
                Glyph glyph = glyphs[i];
                glyph.Age += dt;
                // A rune is dropped when it expires or when its object has already been destroyed
                // elsewhere.
                if (glyph.Object == null || glyph.Age >= 2.4f)
                {
                    if (glyph.Object != null)
                    {
                        UnityEngine.Object.Destroy(glyph.Object);
                    }
                    glyphs.RemoveAt(i);
                    continue;
                }
                // At 1.4 m per second, a rune travels about 3.4 m over its life.
                glyph.Object.transform.position += glyph.Direction * 1.4f * dt;
                // Alpha ramps up over the first 0.3 s, then falls off linearly. For example, age
                // 0.15 gives 0.47 and age 1.2 gives 0.5.
                float alpha = Mathf.Clamp01(glyph.Age / 0.3f) * (1f - glyph.Age / 2.4f);
                // Hue cycles at 0.35 turns per second, and Repeat wraps it into the 0 to 1 range.
                Color color = Color.HSVToRGB(Mathf.Repeat(glyph.Hue + Time.time * 0.35f, 1f), 0.55f, 1f);
                color.a = alpha;
                foreach (LineRenderer line in glyph.Lines)
                {
                    line.startColor = line.endColor = color;
                }
            }
        }

        // Soft muted clouds, every color at once, with a dim glow on them.
        private ParticleSystem CreateMist()
        {
            GameObject holder = new GameObject("reading_mist");
            holder.transform.position = transform.position;
            ParticleSystem system = holder.AddComponent<ParticleSystem>();
            // Stopped and cleared first, because the main module's duration cannot be changed
            // while the system is playing.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            main.duration = 1f;
            // Gently upward and slow: smoke, not fire or fog blowing past.
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.9f, 1.8f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 120;
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white);
            ParticleSystem.EmissionModule emission = system.emission;
            // Thirty per second at up to 2.6 s of life is about 78 particles, below the cap of
            // 120.
            emission.rateOverTime = 30f;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.8f;
            // The 90-degree turn on X lays the emitting circle flat around the feet.
            shape.rotation = new Vector3(90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule lifetime = system.colorOverLifetime;
            lifetime.enabled = true;
            Gradient fade = new Gradient();
            // Particles cycle through four colours over their life. Alpha rises from 0 to 0.35 at
            // a quarter of their life, then falls back to 0.
            fade.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.7f, 0.5f, 1f), 0f),
                    new GradientColorKey(new Color(0.4f, 0.8f, 1f), 0.33f),
                    new GradientColorKey(new Color(0.5f, 1f, 0.7f), 0.66f),
                    new GradientColorKey(new Color(1f, 0.8f, 0.5f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.35f, 0.25f),
                    new GradientAlphaKey(0f, 1f)
                });
            lifetime.color = new ParticleSystem.MinMaxGradient(fade);
            ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime;
            size.enabled = true;
            // Size is multiplied by a factor that rises from 0.6 to 1.6 over each particle's life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.6f));
            Renderer systemRenderer = holder.GetComponent<ParticleSystemRenderer>();
            systemRenderer.sharedMaterial = SoftMaterial();
            systemRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            system.Play();
            return system;
        }

        /// <summary>
        /// Built once and shared. It returns null while Combat.LineMaterial is missing, and it
        /// retries on later calls.
        /// </summary>
        internal static Material SoftMaterial()
        {
            if (softMaterial == null && Combat.LineMaterial != null)
            {
                // Radial falloff in alpha: the mist sprite fades to nothing,
                // so particles never look square.
                Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                texture.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        // Alpha is (1 - r)², where r is the distance from the centre over 32. For
                        // example, a pixel 16 px out gets 0.25, and corners clamp to 0.
                        float radius = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f)) / 32f;
                        float alpha = Mathf.Clamp01(1f - radius);
                        texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha * alpha));
                    }
                }
                texture.Apply();
                softMaterial = new Material(Combat.LineMaterial) { mainTexture = texture };
            }
            return softMaterial;
        }

        /// <summary>
        /// Turns the bone so the bone-to-child vector points along dir, blended by weight, and
        /// applies that as an extra world rotation on the current pose. A missing bone or a
        /// zero-length segment leaves the pose as it is.
        /// </summary>
        private void Aim(Transform bone, Transform child, Vector3 dir)
        {
            if (bone == null || child == null)
            {
                return;
            }
            Vector3 toChild = child.position - bone.position;
            if (toChild.sqrMagnitude < 0.0001f)
            {
                return;
            }
            bone.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(toChild, dir), weight) * bone.rotation;
        }

        /// <summary>
        /// Removes everything at once, with no mist delay, and puts the model back at its rest
        /// position.
        /// </summary>
        private void OnDestroy()
        {
            RuneSound.FadeOut(harp, 0.2f);
            DestroyWisps();
            if (book != null)
            {
                UnityEngine.Object.Destroy(book);
            }
            if (mist != null)
            {
                UnityEngine.Object.Destroy(mist.gameObject);
            }
            foreach (Glyph glyph in glyphs)
            {
                if (glyph.Object != null)
                {
                    UnityEngine.Object.Destroy(glyph.Object);
                }
            }
            if (visual != null)
            {
                visual.localPosition = visualPosition;
            }
        }
    }
}
