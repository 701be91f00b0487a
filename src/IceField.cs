/*
 * Raises a fan of ice floes on the sea in front of a point, freezes and slows enemies inside it,
 * and breaks the floes up after a set time. Create records the settings, lays out the floes from a
 * seed, starts a mist that travels with the advancing front and applies the freeze, and Update
 * then spawns each floe as the front reaches it. Floes are either copies of a networked floating
 * prefab, spawned only by the caster, or local static copies that each client rises out of the
 * water itself. Static dictionaries keyed by character carry slow and freeze end times that
 * Harmony patches read to cut speed, inputs and attacks. FrozenFx swaps a frozen character's
 * materials for ice and, once thawed, hands its bounds to IceShards for a short burst of falling
 * cubes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace LoreAccurateDemigods
{
    // The cold wave: a field of ice floes to move and fight on for a few seconds.
    internal class IceField : MonoBehaviour
    {
        private const string FloePrefab = "ice_rock1";
        private const string FloeBreakPrefab = "ice_rock1_frac";
        /// <summary>
        /// Metres per second the wave front travels outward; floe spawning, mist position and floe
        /// rise are all timed from it.
        /// </summary>
        private const float FrontSpeed = 25f;
        /// <summary>
        /// Half the opening of the fan in degrees, so floes and mist cover a 90-degree wedge around
        /// forward.
        /// </summary>
        private const float HalfAngle = 45f;
        private const string PhysicalFloePrefab = "ice1";

        /// <summary>
        /// Horizontal unit direction the fan opens toward.
        /// </summary>
        private Vector3 forward;
        /// <summary>
        /// Sea surface height at the centre, used as the water line for every floe and the mist.
        /// </summary>
        private float level;
        private float radius;
        /// <summary>
        /// Seconds since creation; the front distance is age times FrontSpeed.
        /// </summary>
        private float age;
        private float duration;
        private ParticleSystem mist;
        /// <summary>
        /// Set once the floes have been broken; it stops further spawning and the rise animation.
        /// </summary>
        private bool broken;
        /// <summary>
        /// True when the networked floating prefab exists, so floes are spawned through the network
        /// instead of as local static copies.
        /// </summary>
        private bool physical;
        /// <summary>
        /// True only on the client whose local player cast the wave.
        /// </summary>
        private bool caster;

        /// <summary>
        /// One planned floe: where and how large it is, and whether it has been spawned yet.
        /// </summary>
        private class Floe
        {
            /// <summary>
            /// Distance from the centre along the fan; the floe appears once the front passes it.
            /// </summary>
            public float Distance;
            /// <summary>
            /// Planned point on the water; SpawnFloe replaces it with the position after the copy
            /// has been dropped onto the water.
            /// </summary>
            public Vector3 Position;
            public float Yaw;
            public Vector3 Scale;
            public GameObject Object;
            /// <summary>
            /// Keeps a floe from being spawned a second time after Break clears Object, or when
            /// SpawnFloe returns null on a non-caster.
            /// </summary>
            public bool Spawned;
        }

        private readonly List<Floe> floes = new List<Floe>();
        /// <summary>
        /// Shared by all fields: when each character's slow ends, written only by the character's
        /// owner and read by the speed patch.
        /// </summary>
        private static readonly Dictionary<Character, float> slowed = new Dictionary<Character, float>();
        /// <summary>
        /// Shared by all fields: when each character's freeze ends; an entry always lands together
        /// with a later slow entry.
        /// </summary>
        private static readonly Dictionary<Character, float> frozen = new Dictionary<Character, float>();
        /// <summary>
        /// Reads the private m_character field of SEMan so the speed patch can find the character
        /// it is working for.
        /// </summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> seCharacter = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        /// <summary>
        /// The seed drives the layout, so clients that pass the same seed plan the same floes.
        /// </summary>
        public static void Create(Vector3 center, Vector3 dir, int seed, Player njord)
        {
            // Drops the vertical part; a nearly zero direction falls back to world forward so
            // normalising never divides by zero.
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;

            var field = new GameObject("njord_cold_wave") { transform = { position = center } }.AddComponent<IceField>();
            field.forward = dir;
            field.level = NjordWave.SeaLevel(center);
            field.radius = Plugin.IceRadius.Value;
            field.duration = Plugin.IceDuration.Value;
            // Reading PhysicalFloe here runs its one-time prefab check.
            field.physical = PhysicalFloe != null;
            field.caster = njord != null && ReferenceEquals(njord, Player.m_localPlayer);
            // The fields above must be set before Plan, since it reads position, forward, level
            // and radius, and the mist needs level and forward.
            field.Plan(seed);
            field.mist = field.CreateMist();
            // Without a caster there is ice and mist but no freeze or slow.
            if (njord != null)
                field.SlowEnemies(njord);
        }

        /// <summary>
        /// Scatters up to 32 floes across the fan by rejection sampling, giving up after 160 tries
        /// so narrow or shallow water cannot loop for long.
        /// </summary>
        private void Plan(int seed)
        {
            var rng = new System.Random(seed);
            for (var tries = 0; tries < 160 && this.floes.Count < 32; ++tries)
            {
                // The square root spreads points evenly over the area instead of bunching them
                // near the centre; with radius 40 and a draw of 0.25 the distance is 8 + 32 × 0.5
                // = 24.
                var distance = 8f + (this.radius - 8f) * Mathf.Sqrt((float) rng.NextDouble());
                // A uniform angle between -45 and +45 degrees either side of forward.
                var angle = ((float) rng.NextDouble() * 2f - 1f) * IceField.HalfAngle;
                var point = this.transform.position + Quaternion.Euler(0f, angle, 0f) * this.forward * distance;
                // Skips points whose seabed is less than 1.2 m below the water, including land,
                // and every point when no zone system exists.
                if (ZoneSystem.instance == null || ZoneSystem.instance.GetGroundHeight(point) > this.level - 1.2f)
                    continue;
                var width = 6f + 7f * (float) rng.NextDouble();
                // Depth runs from 45% to 100% of the width, so floes are never longer than they
                // are wide.
                var depth = width * (0.45f + 0.55f * (float) rng.NextDouble());
                var clear = true;
                foreach (var other in this.floes)
                {
                    // Floes are treated as circles whose diameter is their width; two floes of
                    // width 6 and 10 must have centres at least 8 m apart.
                    var gap = (width + other.Scale.x) * 0.5f;
                    if ((other.Position - point).sqrMagnitude < gap * gap)
                    {
                        clear = false;
                        break;
                    }
                }
                if (!clear)
                    continue;
                this.floes.Add(new Floe
                {
                    Distance = distance,
                    Position = new Vector3(point.x, this.level, point.z),
                    Yaw = (float) rng.NextDouble() * 360f,
                    Scale = new Vector3(width, 0.6f + 0.6f * (float) rng.NextDouble(), depth)
                });
            }
        }

        private static GameObject physicalFloe;
        private static bool physicalChecked;

        /// <summary>
        /// Looks up the floating prefab once and keeps it only if it has a network view, a Floating
        /// component and a Rigidbody; the result, found or not, is cached and logged.
        /// </summary>
        private static GameObject PhysicalFloe
        {
            get
            {
                if (!IceField.physicalChecked)
                {
                    IceField.physicalChecked = true;
                    var prefab = ZNetScene.instance?.GetPrefab(IceField.PhysicalFloePrefab);
                    var networked = prefab != null && prefab.GetComponent<ZNetView>() != null;
                    var floats = prefab != null && prefab.GetComponentInChildren<Floating>(true) != null && prefab.GetComponentInChildren<Rigidbody>(true) != null;
                    IceField.physicalFloe = networked && floats ? prefab : null;
                    Plugin.Log("Deep North floe '" + IceField.PhysicalFloePrefab + "': " + (IceField.physicalFloe != null ? "used" : prefab == null ? "not found" : "not a floating object, using static floes"));
                }
                return IceField.physicalFloe;
            }
        }

        // Only the caster spawns the networked floe; other clients would duplicate it.
        private GameObject SpawnFloe(Floe floe)
        {
            // Networked floes keep their own physics and are lifted 0.2 m above the planned point.
            if (this.physical)
                return this.caster ? UnityEngine.Object.Instantiate(IceField.PhysicalFloe, floe.Position + Vector3.up * 0.2f, Quaternion.Euler(0f, floe.Yaw, 0f)) : null;

            // Static floes are local copies parented under the field, so destroying the field
            // destroys them too.
            var copy = PrefabVisuals.Copy(IceField.FloePrefab, this.transform, true);
            var hasCollider = copy != null && copy.GetComponentInChildren<Collider>() != null;
            // When the prefab cannot be copied, a tinted cube on the static_solid layer stands in,
            // and its built-in collider counts.
            if (copy == null)
            {
                copy = GameObject.CreatePrimitive(PrimitiveType.Cube);
                copy.transform.SetParent(this.transform, false);
                copy.GetComponent<Renderer>().sharedMaterial = new Material(Combat.LineMaterial) { color = new Color(0.75f, 0.88f, 1f, 1f) };
                copy.layer = LayerMask.NameToLayer("static_solid");
                hasCollider = true;
            }
            // Bounds are measured at identity rotation and unit scale so each axis can be scaled
            // to the planned size; a measured width of 4 with a planned width of 10 gives x scale
            // 2.5.
            copy.transform.rotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            var measured = PrefabVisuals.RendererBounds(copy);
            // The 0.1 floor keeps a flat or empty mesh from causing a division by zero.
            copy.transform.localScale = new Vector3(floe.Scale.x / Mathf.Max(0.1f, measured.size.x), floe.Scale.y / Mathf.Max(0.1f, measured.size.y), floe.Scale.z / Mathf.Max(0.1f, measured.size.z));
            copy.transform.rotation = Quaternion.Euler(0f, floe.Yaw, 0f);
            copy.transform.position = floe.Position;

            // The pivot is not the geometry centre; drop the rendered bounds onto the water.
            var bounds = PrefabVisuals.RendererBounds(copy);
            // Moves the copy so the top of its rendered bounds sits 0.25 m above the water.
            copy.transform.position += Vector3.up * (this.level + 0.25f - bounds.max.y);
            // Stores the settled position, which Update uses as the resting point of the rise.
            floe.Position = copy.transform.position;

            // Without a collider of its own, a box around the rendered bounds makes the floe solid.
            if (!hasCollider)
            {
                bounds = PrefabVisuals.RendererBounds(copy);
                var shape = new GameObject("floe_collider") { layer = LayerMask.NameToLayer("static_solid") };
                shape.transform.SetParent(copy.transform, false);
                var box = shape.AddComponent<BoxCollider>();
                // Rendered bounds are a world-space box, so centre and size are turned into the
                // copy's local space; Abs undoes the sign flips that rotation can put on the size.
                box.center = copy.transform.InverseTransformPoint(bounds.center);
                var localSize = copy.transform.InverseTransformVector(bounds.size);
                box.size = new Vector3(Mathf.Abs(localSize.x), Mathf.Abs(localSize.y), Mathf.Abs(localSize.z));
            }
            return copy;
        }

        /// <summary>
        /// A box-shaped emitter 8 m wide, 0.5 m above the water and facing forward; Update moves
        /// and widens it.
        /// </summary>
        private ParticleSystem CreateMist()
        {
            var mist = new GameObject("cold_mist");
            // The object stays inactive until the particle system is configured, then is switched
            // on at the end.
            mist.SetActive(false);
            mist.transform.SetParent(this.transform, false);
            mist.transform.position = new Vector3(this.transform.position.x, this.level + 0.5f, this.transform.position.z);
            mist.transform.rotation = Quaternion.LookRotation(this.forward);
            var particles = mist.AddComponent<ParticleSystem>();
            var main = particles.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(3f, 7f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.8f, 0.9f, 1f, 0.5f), new Color(0.95f, 0.98f, 1f, 0.7f));
            main.gravityModifier = -0.03f;
            // World simulation space leaves already emitted particles behind as the emitter moves
            // with the front.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 900;
            var emission = particles.emission;
            emission.rateOverTime = 260f;
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(8f, 1f, 2f);
            var renderer = mist.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = DustCloud.PuffMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            mist.SetActive(true);
            return particles;
        }

        /// <summary>
        /// Drives the wave from age alone: move the mist, spawn and raise floes, break at the set
        /// duration and remove the field six seconds later.
        /// </summary>
        private void Update()
        {
            this.age += Time.deltaTime;
            var front = this.age * IceField.FrontSpeed;
            if (this.mist != null)
            {
                // Until the front reaches the radius the mist rides it and widens to the fan's
                // chord: 8 + 2 × front × tan 45°, so 48 m wide at a front of 20 m.
                if (front <= this.radius)
                {
                    this.mist.transform.position = new Vector3(this.transform.position.x, this.level + 0.5f, this.transform.position.z) + this.forward * front;
                    var shape = this.mist.shape;
                    shape.scale = new Vector3(8f + 2f * front * Mathf.Tan(IceField.HalfAngle * Mathf.Deg2Rad), 1f, 2f);
                }
                else
                {
                    var emission = this.mist.emission;
                    // Past the radius only emission stops, so live particles fade out over their
                    // lifetime.
                    emission.enabled = false;
                }
            }
            foreach (var floe in this.floes)
            {
                // With radius 40 the front at 25 m/s reaches the last floes after about 1.6 s.
                if (floe.Object == null && !floe.Spawned && !this.broken && front >= floe.Distance)
                {
                    floe.Spawned = true;
                    floe.Object = this.SpawnFloe(floe);
                }
                // Physical floes float by themselves, so only static ones are animated here.
                if (floe.Object != null && !this.broken && !this.physical)
                {
                    // A floe rises over 12 m of front travel, about half a second; at 6 m past its
                    // distance rise is 0.5 and it sits half its height below its resting point.
                    var rise = Mathf.Clamp01((front - floe.Distance) / 12f);
                    floe.Object.transform.position = floe.Position + Vector3.up * Mathf.Lerp(-floe.Scale.y, 0f, rise);
                }
            }

            // Breaking happens once; the field lives six more seconds before the object is
            // destroyed.
            if (!this.broken && this.age >= this.duration)
            {
                this.broken = true;
                this.Break();
            }
            if (this.broken && this.age >= this.duration + 6f)
                UnityEngine.Object.Destroy(this.gameObject);
        }

        /// <summary>
        /// Removes every spawned floe with break debris and shakes the camera once for the whole
        /// field.
        /// </summary>
        private void Break()
        {
            foreach (var floe in this.floes)
            {
                // Floes not yet spawned, and physical floes on non-caster clients, have no object
                // and are skipped.
                if (floe.Object == null)
                    continue;
                var place = floe.Object.transform;
                if (this.physical)
                {
                    // Every client shows the break.
                    NjordCane.BroadcastIceBreak(place.position, PrefabVisuals.RendererBounds(floe.Object).size);

                    // Only the owner removes the networked floe.
                    var networked = floe.Object.GetComponent<ZNetView>();
                    if (networked != null && networked.IsValid() && networked.IsOwner())
                        ZNetScene.instance.Destroy(floe.Object);
                }
                else
                {
                    PrefabVisuals.Debris(IceField.FloeBreakPrefab, place.position, place.rotation, place.localScale, 5f);
                    UnityEngine.Object.Destroy(floe.Object);
                }
                // Clearing the object stops Update from moving the floe again.
                floe.Object = null;
            }
            // The shake is centred 40% of the radius along forward, inside the fan.
            CameraShake.Add(this.transform.position + this.forward * this.radius * 0.4f, this.radius, 0.2f);
        }

        /// <summary>
        /// Plays the debris for a broken physical floe at a given spot, scaled to the floe's size.
        /// </summary>
        public static void BreakAt(Vector3 position, Vector3 size)
        {
            var debris = PrefabVisuals.Debris(IceField.FloeBreakPrefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), Vector3.one, 4f);
            if (debris == null)
                return;
            var bounds = PrefabVisuals.RendererBounds(debris);
            // Scales the debris horizontally so its larger side matches the floe's larger side, at
            // least 1 m; a 6 m floe over 3 m of debris gives a factor of 2.
            var width = Mathf.Max(1f, Mathf.Max(size.x, size.z)) / Mathf.Max(0.1f, Mathf.Max(bounds.size.x, bounds.size.z));
            // Height is clamped to 0.3–2 m before being matched to the debris height.
            var height = Mathf.Clamp(size.y, 0.3f, 2f) / Mathf.Max(0.1f, bounds.size.y);
            debris.transform.localScale = new Vector3(debris.transform.localScale.x * width, debris.transform.localScale.y * height, debris.transform.localScale.z * width);
            // After scaling, the debris is moved so the centre of its rendered bounds lies at the
            // given height.
            debris.transform.position += Vector3.up * (position.y - PrefabVisuals.RendererBounds(debris).center.y);
        }

        /// <summary>
        /// Freezes and then slows every living enemy of the caster within the radius of the centre.
        /// </summary>
        private void SlowEnemies(Player njord)
        {
            // Expired or destroyed entries are pruned first so the shared dictionaries do not keep
            // growing across casts.
            IceField.ForgetOld(IceField.slowed);
            IceField.ForgetOld(IceField.frozen);
            var freeze = Plugin.IceFreezeTime.Value;
            // The slow starts when the freeze ends; with a 2 s freeze and a 3 s slow it lasts
            // until five seconds from now.
            var end = Time.time + freeze;
            var until = end + Plugin.IceSlowTime.Value;
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || ReferenceEquals(character, njord) || !BaseAI.IsEnemy(njord, character) || Vector3.Distance(character.transform.position, this.transform.position) > this.radius)
                    continue;
                // The ice look is shown on every client that sees the character, owner or not.
                if (freeze > 0f)
                    FrozenFx.Freeze(character, freeze);
                // Times and freeze frames are kept only by the client that owns the character,
                // which is where its movement runs.
                if (!character.IsOwner())
                    continue;
                // A new cast overwrites earlier end times rather than extending them.
                IceField.slowed[character] = until;
                IceField.frozen[character] = end;
                if (freeze > 0f)
                {
                    character.FreezeFrame(freeze);
                    // Non-player characters also have their AI held for the freeze.
                    if (!(character is Player))
                        AIHold.AcquireFor(character, freeze);
                }
            }
        }

        /// <summary>
        /// Entries are collected first and removed after the loop, since a dictionary cannot change
        /// while it is enumerated.
        /// </summary>
        private static void ForgetOld(Dictionary<Character, float> map)
        {
            List<Character> gone = null;
            foreach (var pair in map)
            {
                // A destroyed character compares equal to null through Unity's operator, so its
                // entry is dropped as well.
                if (pair.Key == null || Time.time >= pair.Value)
                    (gone ?? (gone = new List<Character>())).Add(pair.Key);
            }
            if (gone != null)
            {
                foreach (var character in gone)
                    map.Remove(character);
            }
        }

        /// <summary>
        /// Reports whether a character is still frozen, removing its entry once the time has run
        /// out.
        /// </summary>
        public static bool IsFrozen(Character character)
        {
            if (IceField.frozen.Count == 0 || character == null || !IceField.frozen.TryGetValue(character, out var end))
                return false;
            if (Time.time < end)
                return true;
            IceField.frozen.Remove(character);
            return false;
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        private static class SEMan_ApplyStatusEffectSpeedMods_Patch
        {
            /// <summary>
            /// Frozen characters get zero speed, slowed ones keep a fraction; a slow of 0.4 leaves
            /// 60% of the speed, and an expired entry is dropped.
            /// </summary>
            private static void Postfix(SEMan __instance, ref float speed)
            {
                if (IceField.slowed.Count == 0)
                    return;
                var character = IceField.seCharacter(__instance);
                if (character != null && IceField.slowed.TryGetValue(character, out var end))
                {
                    if (IceField.IsFrozen(character))
                        speed = 0f;
                    else if (Time.time < end)
                        speed *= 1f - Plugin.IceSlow.Value;
                    else
                        IceField.slowed.Remove(character);
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class Player_SetControls_Patch
        {
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool dodge)
            {
                // Only the local player's own inputs are cleared; other characters are stopped
                // through speed and attacks.
                if (IceField.frozen.Count == 0 || !ReferenceEquals(__instance, Player.m_localPlayer) || !IceField.IsFrozen(__instance))
                    return;
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = dodge = false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class Humanoid_StartAttack_Patch
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                if (IceField.frozen.Count == 0 || !IceField.IsFrozen(__instance))
                    return true;
                // Returning false skips the original method, so the attack does not start and
                // reports that.
                __result = false;
                return false;
            }
        }
    }

    // A character caught in a wave turns to ice until the freeze ends.
    internal class FrozenFx : MonoBehaviour
    {
        /// <summary>
        /// Ice material taken from the first listed prefab that has one, shared by every frozen
        /// character.
        /// </summary>
        private static Material ice;
        private static bool iceChecked;
        /// <summary>
        /// Renderers and the materials they had before, kept in matching order so OnDestroy can put
        /// them back.
        /// </summary>
        private readonly List<Renderer> renderers = new List<Renderer>();
        private readonly List<Material[]> originals = new List<Material[]>();
        private float end;
        private Character character;

        /// <summary>
        /// A second freeze on an already frozen character only extends the end time, and never
        /// shortens it.
        /// </summary>
        public static void Freeze(Character character, float duration)
        {
            var material = FrozenFx.IceMaterial;
            // Without an ice material nothing is added, so the character keeps its look.
            if (material == null)
                return;
            var fx = character.GetComponent<FrozenFx>();
            if (fx == null)
            {
                fx = character.gameObject.AddComponent<FrozenFx>();
                fx.character = character;
                fx.Apply(material);
            }
            fx.end = Mathf.Max(fx.end, Time.time + duration);
        }

        private static Material IceMaterial
        {
            get
            {
                // The search runs once; whatever it finds, including nothing, is kept.
                if (!FrozenFx.iceChecked)
                {
                    FrozenFx.iceChecked = true;
                    foreach (var name in new[] { "ice1", "caverock_ice_stalagmite", "ice_rock1" })
                    {
                        var prefab = ZNetScene.instance?.GetPrefab(name);
                        var mesh = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
                        if (mesh != null && mesh.sharedMaterial != null)
                        {
                            FrozenFx.ice = mesh.sharedMaterial;
                            break;
                        }
                    }
                }
                return FrozenFx.ice;
            }
        }

        private void Apply(Material material)
        {
            var visual = this.character.GetVisual();
            // Prefers the character's visual child, else searches from the character itself.
            foreach (var renderer in (visual != null ? visual.transform : this.transform).GetComponentsInChildren<Renderer>())
            {
                // Only mesh and skinned mesh renderers are covered; particle and other renderers
                // keep their materials.
                if (!(renderer is SkinnedMeshRenderer || renderer is MeshRenderer))
                    continue;
                var originals = renderer.sharedMaterials;
                var ice = new Material[originals.Length];
                for (var i = 0; i < ice.Length; ++i)
                    ice[i] = material;
                this.renderers.Add(renderer);
                this.originals.Add(originals);
                // Every material slot gets the ice material, so multi-material meshes turn fully
                // to ice.
                renderer.sharedMaterials = ice;
            }
        }

        /// <summary>
        /// Removing the component triggers OnDestroy, which thaws the character.
        /// </summary>
        private void Update()
        {
            if (Time.time >= this.end || this.character == null || this.character.IsDead())
                UnityEngine.Object.Destroy(this);
        }

        // Restores the original materials and shatters the ice.
        private void OnDestroy()
        {
            // Renderers destroyed in the meantime are skipped.
            for (var i = 0; i < this.renderers.Count; ++i)
            {
                if (this.renderers[i] != null)
                    this.renderers[i].sharedMaterials = this.originals[i];
            }
            // Shards burst only for a character that thawed alive and had renderers swapped.
            if (this.character != null && !this.character.IsDead() && this.renderers.Count > 0)
                IceShards.Burst(PrefabVisuals.RendererBounds(this.character.GetVisual() != null ? this.character.GetVisual() : this.gameObject), FrozenFx.ice);
        }
    }

    // Ice shards thrown out from a thawing character, falling and shrinking over their lifetime.
    internal class IceShards : MonoBehaviour
    {
        /// <summary>
        /// Seconds a burst lasts; shards keep full size for the first half, then shrink to nothing.
        /// </summary>
        private const float Life = 1.2f;
        private readonly List<Transform> shards = new List<Transform>();
        private readonly List<Vector3> velocities = new List<Vector3>();
        private readonly List<Vector3> spins = new List<Vector3>();
        private readonly List<Vector3> scales = new List<Vector3>();
        private float age;

        /// <summary>
        /// Spawns cubes inside the given bounds that fly outward and up, then fall, spin and
        /// shrink.
        /// </summary>
        public static void Burst(Bounds bounds, Material material)
        {
            if (material == null)
                return;
            var root = new GameObject("njord_ice_shards");
            var burst = root.AddComponent<IceShards>();
            // Size comes from the larger horizontal side or half the height, clamped to 0.4–3.
            var size = Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.z, bounds.size.y * 0.5f), 0.4f, 3f);
            // Count grows with size; a size of 1.5 gives round(6 + 6) = 12 shards, kept within 6
            // to 18.
            var count = Mathf.Clamp(Mathf.RoundToInt(6f + size * 4f), 6, 18);
            for (var i = 0; i < count; ++i)
            {
                var shard = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Shards are visual only and have their collider removed.
                UnityEngine.Object.Destroy(shard.GetComponent<Collider>());
                shard.transform.SetParent(root.transform, false);
                // Start points lie inside an ellipsoid of 80% of the bounds' half size.
                var offset = Vector3.Scale(UnityEngine.Random.insideUnitSphere, bounds.extents * 0.8f);
                shard.transform.position = bounds.center + offset;
                shard.transform.rotation = UnityEngine.Random.rotation;
                var scale = new Vector3(UnityEngine.Random.Range(0.08f, 0.2f), UnityEngine.Random.Range(0.04f, 0.1f), UnityEngine.Random.Range(0.08f, 0.2f)) * size;
                shard.transform.localScale = scale;
                var renderer = shard.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                var outward = offset;
                outward.y = 0f;
                // A shard near the vertical axis has no usable horizontal direction and gets a
                // random one.
                outward = outward.sqrMagnitude > 0.001f ? outward.normalized : UnityEngine.Random.insideUnitSphere;
                burst.shards.Add(shard.transform);
                burst.velocities.Add(outward * UnityEngine.Random.Range(1.5f, 3.5f) + Vector3.up * UnityEngine.Random.Range(1.5f, 3.5f));
                burst.spins.Add(UnityEngine.Random.insideUnitSphere * 540f);
                burst.scales.Add(scale);
            }
            // The root and every shard under it are destroyed shortly after the shrink ends.
            UnityEngine.Object.Destroy(root, IceShards.Life + 0.1f);
        }

        private void Update()
        {
            var dt = Time.deltaTime;
            this.age += dt;
            // At age 0.9 with a life of 1.2 the shrink factor is 1 − (0.9 − 0.6) / 0.6 = 0.5.
            var shrink = 1f - Mathf.Clamp01((this.age - IceShards.Life * 0.5f) / (IceShards.Life * 0.5f));
            for (var i = 0; i < this.shards.Count; ++i)
            {
                // Gravity of 12 m/s² pulls each shard down.
                this.velocities[i] += Vector3.down * 12f * dt;
                this.shards[i].position += this.velocities[i] * dt;
                this.shards[i].Rotate(this.spins[i] * dt, Space.World);
                this.shards[i].localScale = this.scales[i] * shrink;
            }
        }
    }
}
