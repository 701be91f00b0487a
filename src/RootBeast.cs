/*
 * Defines a networked creature of roots that a player summons. `Register` builds its prefab.
 * `Spawn` creates one and writes its lifetime, stats, owner and victim into the ZDO. The peer that
 * owns the ZDO runs the thinking in `Update`, and every peer that built a model poses it in
 * `LateUpdate` from the same ZDO values. Harmony patches make it an enemy of hostile PvP players,
 * apply its armour, and turn a fatal blow into its ending. Its meshes and spark timings are built
 * once into static fields and shared by all instances. The ending spawns tamed vines at nearby
 * enemies, brings back the recorded victim to be killed with the owner credited, and then kills
 * the beast.
 */
using HarmonyLib;
using Jotunn.Managers;
using NorseDemigods;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal class RootBeast : MonoBehaviour, Interactable
    {
        public const string PrefabName = "LAD_RootBeast";
        private const string VinePrefab = "TentaRoot";

        /// <summary>
        /// Holds the tick time at which the beast's time runs out; `End` overwrites it with the
        /// current time, so the sinking pose counts from the moment the ending began.
        /// </summary>
        private static readonly int EndKey = "lad_beast_end".GetStableHashCode();
        /// <summary>
        /// Tick time at spawn; the rise pose and the stillness right after spawning are both
        /// measured from it.
        /// </summary>
        private static readonly int SpawnKey = "lad_beast_spawn".GetStableHashCode();
        // health, armour and damage travel on the ZDO so they arrive intact on every peer
        private static readonly int ArmorKey = "lad_beast_armor".GetStableHashCode();
        private static readonly int HealthKey = "lad_beast_health".GetStableHashCode();
        private static readonly int DamageKey = "lad_beast_damage".GetStableHashCode();
        /// <summary>
        /// Player ID of the summoner, or 0 when `Spawn` got no player; ownership, hostility,
        /// following and kill credit all read this one value.
        /// </summary>
        private static readonly int OwnerKey = "lad_beast_kvasir".GetStableHashCode();
        /// <summary>
        /// Prefab name of the creature `Rebirth` brings back; the level key below carries its
        /// level.
        /// </summary>
        private static readonly int VictimKey = "lad_beast_victim".GetStableHashCode();
        private static readonly int VictimLevelKey = "lad_beast_victim_level".GetStableHashCode();
        /// <summary>
        /// Set once by the owning peer after it copies the health into the Character, so health is
        /// applied a single time for this ZDO.
        /// </summary>
        private static readonly int ReadyKey = "lad_beast_ready".GetStableHashCode();
        /// <summary>
        /// True once the ending has begun; other peers learn of the ending only through this flag,
        /// because the local `ending` field is set only where `End` ran.
        /// </summary>
        private static readonly int EndingKey = "lad_beast_ending".GetStableHashCode();
        // the current swing and when it started ride the ZDO, so every peer poses the same swing
        private static readonly int AttackKey = "lad_beast_attack".GetStableHashCode();
        private static readonly int AttackStartKey = "lad_beast_attack_start".GetStableHashCode();

        /// <summary>
        /// Reflection handle to Character's non-public `SetTamed`; `Vines` calls it through a
        /// null-conditional, so nothing happens if the method is not found.
        /// </summary>
        private static readonly MethodInfo setTamed = AccessTools.Method(typeof(Character), "SetTamed");
        /// <summary>
        /// Every live instance, added in `Awake` and removed in `OnDestroy`; each patch returns at
        /// once while it is empty.
        /// </summary>
        private static readonly List<RootBeast> all = new List<RootBeast>();

        /// <summary>
        /// True on the peer that called `End` from its own flag, and on any other peer from the
        /// synced ZDO flag; false while the view is invalid and `End` has not run.
        /// </summary>
        public bool Ending => ending || (view != null && view.IsValid() && view.GetZDO().GetBool(EndingKey));

        // where a rider sits: its own model's shoulders
        public Vector3 Shoulders => bones != null
            ? bones[1].TransformPoint(RootBeastMesh.Seat - RootBeastMesh.BonePosition[1])
            : transform.position + Vector3.up * 3.6f * Scale;

        /// <summary>
        /// True only when the ZDO's owner ID equals this player's ID; a null player or an invalid
        /// view gives false.
        /// </summary>
        public bool OwnedBy(Player player)
        {
            return player != null && view != null && view.IsValid()
                && view.GetZDO().GetLong(OwnerKey) == player.GetPlayerID();
        }

        /// <summary>
        /// Hostile to a player with PvP on who is not its owner and not in the owner's group
        /// </summary>
        public bool HostileTo(Player player)
        {
            // No hostility at all unless the player has PvP on; the owner is never hostile to its
            // own beast.
            if (player == null || !player.IsPVPEnabled() || view == null || !view.IsValid()) return false;

            long owner = view.GetZDO().GetLong(OwnerKey);
            if (owner == player.GetPlayerID()) return false;

            // The owner is looked up among loaded players. Example: owner in group "A" and player
            // in "A" gives not hostile; player in "B" or in no group gives hostile; an owner who
            // is in no group, or who cannot be found, leaves group empty, so every other PvP
            // player is hostile.
            Player kvasir = owner != 0L ? Player.GetPlayer(owner) : null;
            string group = kvasir != null ? kvasir.GetGroup() : "";
            return group.Length == 0 || group != player.GetGroup();
        }

        /// <summary>
        /// The nearest beast the player owns within reach, for mounting
        /// </summary>
        public static RootBeast Nearest(Player player, float reach)
        {
            // Walks the registry in creation order and returns the first beast that is not ending,
            // is owned by the player, and lies within reach. Height differences are ignored.
            foreach (RootBeast beast in all)
            {
                if (beast == null || beast.Ending || !beast.OwnedBy(player)) continue;
                Vector3 flat = beast.transform.position - player.transform.position;
                flat.y = 0f;
                // Example: reach 2 and a capsule radius of 1.65 accept a beast up to 3.65 m away
                // on the flat.
                if (flat.magnitude <= reach + beast.character.GetRadius()) return beast;
            }
            return null;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a press, not a hold, counts. Only the local player can mount, only their own
            // beast, and never one that is ending.
            if (hold || !(user is Player player) || player != Player.m_localPlayer || Ending || !OwnedBy(player))
                return false;

            // Returning true reports the interaction as handled once the mount is started.
            KvasirBark.Mount(player, this);
            return true;
        }

        /// <summary>
        /// Items used on the beast are always refused.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        #region registration

        /// <summary>
        /// Builds the prefab from an empty Jotunn prefab: physics, network sync, an empty visual
        /// holder, a camera eye, a Character, a disabled MonsterAI and this component. It then
        /// registers the prefab with the PrefabManager.
        /// </summary>
        public static void Register()
        {
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            // The empty prefab's own collider, renderer and filter are removed with
            // `DestroyImmediate`, so they are gone before the later `GetComponent` calls and
            // before the prefab is registered; a plain `Destroy` would be deferred.
            foreach (Collider stale in prefab.GetComponents<Collider>()) DestroyImmediate(stale);
            MeshRenderer stub = prefab.GetComponent<MeshRenderer>();
            if (stub != null) DestroyImmediate(stub);
            MeshFilter stubFilter = prefab.GetComponent<MeshFilter>();
            if (stubFilter != null) DestroyImmediate(stubFilter);

            prefab.layer = LayerMask.NameToLayer("character");
            // it must be saved while it is out, so its ZDO survives an unload
            prefab.GetComponent<ZNetView>().m_persistent = true;

            // A 400 kg body with its rotation frozen, so collisions can push it but never tip it
            // over.
            Rigidbody body = prefab.AddComponent<Rigidbody>();
            body.mass = 400f;
            body.constraints = RigidbodyConstraints.FreezeRotation;
            body.interpolation = RigidbodyInterpolation.Interpolate;

            // The capsule stands along the Y axis (direction 1). Only its centre is multiplied by
            // Scale, giving (0, 3, 0.225); the radius and height are used as written.
            CapsuleCollider capsule = prefab.AddComponent<CapsuleCollider>();
            capsule.radius = 1.65f;
            capsule.height = 6.0f;
            capsule.center = new Vector3(0f, 2f, 0.15f) * Scale;
            capsule.direction = 1;

            // Position and rotation sync so that non-owner peers see the owner's movement.
            ZSyncTransform sync = prefab.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;
            sync.m_characterParentSync = true;

            // `BuildModel` looks this child up by the exact name "Visual" and parents the model
            // under it, falling back to the root if it is missing.
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(prefab.transform, false);
            visual.AddComponent<Animator>(); // an EMPTY controller: every bone here is posed in code
            visual.AddComponent<CharacterAnimEvent>();
            prefab.AddComponent<ZSyncAnimation>();

            // the point the camera aims at
            GameObject eye = new GameObject("Eye");
            // After Scale this sits at (0, 4.95, 1.35).
            eye.transform.SetParent(prefab.transform, false);
            eye.transform.localPosition = new Vector3(0f, 3.3f, 0.9f) * Scale;

            // ---- character --------------------------------------------------
            //
            // health is fixed at spawn from the ZDO
            Character character = prefab.AddComponent<Character>();
            // Placed in the Players faction; the `IsEnemy` postfix below can only add hostility on
            // top of whatever the base check returns.
            character.m_name = "$lad_rootbeast";
            character.m_faction = Character.Faction.Players;
            character.m_eye = eye.transform;
            character.m_health = 250f;      // overridden from the ZDO at spawn
            character.m_speed = 3.2f;
            character.m_walkSpeed = 2.2f;
            character.m_runSpeed = 3.2f;
            character.m_turnSpeed = 90f;
            character.m_runTurnSpeed = 90f;
            character.m_acceleration = 0.6f;
            character.m_staggerWhenBlocked = false;

            // borrow the hit effects of a creature of wood and roots
            GameObject abomination = PrefabManager.Instance.GetPrefab("Abomination");
            // With no Abomination prefab loaded, the hit-effect lists are simply left as the new
            // Character has them.
            Character template = abomination != null ? abomination.GetComponent<Character>() : null;
            if (template != null)
            {
                character.m_hitEffects = template.m_hitEffects;
                character.m_critHitEffects = template.m_critHitEffects;
            }

            // The component is present but disabled, so its own update never runs; movement and
            // looking come from `Think` calling `SetMoveDir` and `SetLookDir`.
            MonsterAI ai = prefab.AddComponent<MonsterAI>();
            ai.m_sleeping = false;
            ai.enabled = false;             // it thinks for itself

            // Added after Character and ZNetView, so the instances' `Awake` finds both of them to
            // cache.
            prefab.AddComponent<RootBeast>();
            PrefabManager.Instance.AddPrefab(prefab);
        }

        #endregion

        /// <summary>
        /// Spawned by the Kvasir behaviour. Health, armour and damage ride in on the ZDO
        /// </summary>
        public static void Spawn(Player kvasir, Vector3 position, Quaternion rotation, string victim,
            int victimLevel, float lifetime, float health, float armor, float damage)
        {
            // Returns without doing anything when there is no scene, no registered prefab, or the
            // new view has no valid ZDO.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null) return;

            ZNetView view = Object.Instantiate(prefab, position, rotation).GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;

            // ZNet time in .NET ticks (10,000,000 per second). Example: a lifetime of 90 s sets
            // EndKey to now + 900,000,000.
            long now = ZNet.instance.GetTime().Ticks;
            ZDO zdo = view.GetZDO();
            // These values are written after `Instantiate` has returned, so `Awake` has already
            // run; they are first read in `Update` and `LateUpdate`.
            zdo.Set(SpawnKey, now);
            zdo.Set(EndKey, now + (long)(lifetime * System.TimeSpan.TicksPerSecond));
            zdo.Set(ArmorKey, armor);
            zdo.Set(HealthKey, health);
            zdo.Set(DamageKey, damage);
            zdo.Set(OwnerKey, kvasir != null ? kvasir.GetPlayerID() : 0L);
            // A null victim is stored as an empty name, which `Rebirth` treats as no victim.
            zdo.Set(VictimKey, victim ?? "");
            zdo.Set(VictimLevelKey, victimLevel);
        }

        #region patches

        /// <summary>
        /// A beast is an enemy of the players it is hostile to, and they of it
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
        static class BaseAI_IsEnemy_Patch
        {
            // Can only turn false into true. It acts only when exactly one side is a Player and
            // the other carries a RootBeast hostile to that player, and it checks both argument
            // orders, so the result is the same either way round; two players, or two non-players,
            // are left as the base check decided.
            static void Postfix(Character a, Character b, ref bool __result)
            {
                if (__result || all.Count == 0 || a == null || b == null) return;

                if (a is Player pa && !(b is Player) && b.GetComponent<RootBeast>() is RootBeast beast && beast.HostileTo(pa))
                    __result = true;

                else if (b is Player pb && !(a is Player) && a.GetComponent<RootBeast>() is RootBeast beast2 && beast2.HostileTo(pb))
                    __result = true;
            }
        }

        /// <summary>
        /// Armour credited at spawn, and the ending. A beast whose ending is underway refuses the
        /// damage outright; one that would die from the blow ENDS instead
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        static class Character_ApplyDamage_Patch
        {
            /// <summary>
            /// Returning true lets the original `ApplyDamage` run. The `killing` flag lets `Sink`'s
            /// final lethal hit through untouched, with no armour and no ending check.
            /// </summary>
            static bool Prefix(Character __instance, HitData hit)
            {
                if (all.Count == 0 || !__instance.TryGetComponent(out RootBeast beast) || beast.killing) return true;

                // Once the ending has begun, every further hit is dropped entirely.
                if (beast.Ending) return false;

                // The armour value from the ZDO reduces this hit in place before the original code
                // applies it.
                hit.ApplyArmor(beast.view.GetZDO().GetFloat(ArmorKey));

                // Example: with 100 health left, a hit of 120 after armour starts `End` and skips
                // the original, so health stays at 100 and the beast does not die from the blow.
                if (hit.GetTotalDamage() >= __instance.GetHealth())
                {
                    beast.End();
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// It drops nothing
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        static class CharacterDrop_OnDeath_Patch
        {
            /// <summary>
            /// Skips the drop routine for any object carrying a RootBeast; other characters drop as
            /// usual.
            /// </summary>
            static bool Prefix(CharacterDrop __instance)
            {
                return all.Count == 0 || __instance.GetComponent<RootBeast>() == null;
            }
        }

        #endregion

        #region law

        /// <summary>
        /// Elapsed seconds since a tick time. Example: a `since` 16,000,000 ticks ago gives 1.6,
        /// one full `SinkTime`.
        /// </summary>
        private static float Seconds(long since) => (ZNet.instance.GetTime().Ticks - since) / (float)System.TimeSpan.TicksPerSecond;

        #endregion

        #region behaviour

        /// <summary>
        /// Cached in `Awake`. `bones`, `dagger` and `daggerLight` exist only after `BuildModel`.
        /// `shownAttack` and `shownAttackStart` remember the swing last shown, so its effects fire
        /// once per swing. `target`, `nextLook`, `nextAttack` and `hitDone` are used only by the
        /// owning peer in `Think`.
        /// </summary>
        private Character character;
        private ZNetView view;
        private Transform[] bones;
        private GameObject dagger;
        private Light daggerLight;
        private float nextVeins;
        private Vector3 lastPosition;
        private float speed;
        private int shownAttack;
        private long shownAttackStart;
        private bool impactShown;
        private bool riseShown;
        private bool ending;
        private bool killing;
        private Character target;
        private float nextLook;
        private float nextAttack;
        private bool hitDone;

        private void Awake()
        {
            character = GetComponent<Character>();
            view = GetComponent<ZNetView>();
            all.Add(this);
            // Seeding the last position means the first `LateUpdate` measures no jump from the
            // origin into its speed or stride.
            lastPosition = transform.position;
        }

        private void Start()
        {
            // on a headless server there is no model to build
            if (!Plugin.Headless) BuildModel();
        }

        #endregion

        #region model

        /// <summary>
        /// Scale multiplies the model holder, the eye, the capsule centre and the impact points.
        /// SinkTime is the length of both the rise and the sinking, and of the stillness after
        /// spawning. VineRange and MaxVines bound `Vines`, SightRange bounds `FindTarget`, StayNear
        /// is the follow distance, Reach is the melee gap, and StrideLength is the metres covered
        /// per full leg cycle.
        /// </summary>
        public const float Scale = 1.5f;
        private const float SinkTime = 1.6f;
        private const float VineRange = 30f;
        private const int MaxVines = 12;
        private const float SightRange = 30f;
        private const float StayNear = 8f;
        private const float Reach = 2.7f;
        private const float StrideLength = 5.1f;
        /// <summary>
        /// The dagger's resting scale, which the heartbeat grows by up to 7%; PulseTime is the
        /// period of both the heartbeat and the spark beats.
        /// </summary>
        private const float DaggerScale = 2.6f;
        private const float PulseTime = 3.4f;

        /// <summary>
        /// Built once by `BuildMeshes` and shared by every instance; only the vein mesh is copied
        /// per beast, so that each beast can colour its own veins.
        /// </summary>
        private static Mesh bodyMesh;
        private static Mesh veinTemplate;
        /// <summary>
        /// Per vein vertex, the distance measured along the body from the dagger. Per root: spark
        /// speed, start delay and the distance where the spark stops, the vein vertices on that
        /// root, and whether the root comes within 1.8 of the dagger.
        /// </summary>
        private static float[] veinDistance;
        private static Material veinMaterial;
        // Which of its roots each vein is on, and how far along that root
        private static int[] veinRoot;
        private static float[] veinAlong;
        private static float[] sparkSpeed;
        private static float[] sparkDelay;
        private static float[] sparkStop;
        private static int[][] rootVerts;
        private static bool[] nearWound;
        // which share of beats send a spark along a root at all
        private const float SparkShare = 0.22f;
        private const float SparkSize = 0.09f;
        private const float SparkFade = 0.9f;
        /// <summary>
        /// Divides a root's along-body distance into its start delay, so roots farther from the
        /// dagger beat later, as if the beat travelled out from it.
        /// </summary>
        private const float BeatSpeed = 2.4f;

        // One material per skin: bark, moss, glow, petal, stone
        private static Material[] bodyMaterials;

        /// <summary>
        /// Merges the mesh parts from `RootBeastMesh.Build` into one skinned body with five
        /// submeshes, and a separate vein mesh over the same bones. It also precomputes, for every
        /// root, the distances and timings that `Heartbeat` uses.
        /// </summary>
        private static void BuildMeshes()
        {
            var built = RootBeastMesh.Build();
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var weights = new List<BoneWeight>();

            // One triangle list per skin, in the same order as the materials `BodyMaterials`
            // returns.
            var triangles = new List<int>[5];
            for (int i = 0; i < triangles.Length; i++) triangles[i] = new List<int>();
            var veins = new List<int>();

            // Maps a combined-mesh vertex index to (root index, distance along that root), taken
            // from each part's `RootAt`.
            var wounds = new Dictionary<int, Vector2>();
            const int parts = RootBeastMesh.BoneCount;
            // Part p is skinned to bone p. Every index from a part is shifted by the number of
            // vertices already added. Example: if part 3 starts at vertex 1200, its local triangle
            // index 5 becomes 1205.
            for (int p = 0; p < parts; p++)
            {
                var piece = built.Parts[p];
                int offset = vertices.Count;
                foreach (var at in piece.RootAt) wounds[at.Key + offset] = at.Value;

                vertices.AddRange(piece.Vertices);
                uv.AddRange(piece.Uv);
                // Each vertex follows only its own part's bone, at full weight.
                for (int i = 0; i < piece.Vertices.Count; i++)
                    weights.Add(new BoneWeight { boneIndex0 = p, weight0 = 1f });

                for (int skin = 0; skin < triangles.Length; skin++)
                    foreach (int t in piece.Triangles[skin]) triangles[skin].Add(t + offset);

                foreach (int v in piece.Veins) veins.Add(v + offset);
            }

            // each bone's bind matrix is -rest, because its mesh stays in WORLD space
            var bindposes = new Matrix4x4[parts];
            for (int i = 0; i < bindposes.Length; i++)
                bindposes[i] = Matrix4x4.Translate(-RootBeastMesh.BonePosition[i]);

            // 32-bit indices let the combined mesh exceed 65,535 vertices. The normals are
            // recalculated after every submesh is set, and the vein lift below reads them.
            bodyMesh = new Mesh { name = "root_beast", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            bodyMesh.SetVertices(vertices);
            bodyMesh.SetUVs(0, uv);
            bodyMesh.subMeshCount = triangles.Length;
            for (int skin = 0; skin < triangles.Length; skin++) bodyMesh.SetTriangles(triangles[skin], skin);
            bodyMesh.boneWeights = weights.ToArray();
            bodyMesh.bindposes = bindposes;
            bodyMesh.RecalculateNormals();
            bodyMesh.RecalculateBounds();

            // distance of every bone from the dagger, measured ALONG the body: each limb bone is
            // reached through its parent
            var fromHand = new float[parts];
            // Trunk bones, and bones whose parent is bone 0 or 1, are measured straight from the
            // dagger; other bones add their own link to their parent's total. This relies on a
            // parent's index being lower than its child's, so the parent's entry is filled first.
            for (int p = 0; p < parts; p++)
            {
                int parent = RootBeastMesh.BoneParent[p];
                fromHand[p] = Trunk(p) || parent == 1 || parent == 0
                    ? Vector3.Distance(RootBeastMesh.DaggerAt, RootBeastMesh.BonePosition[p])
                    : fromHand[parent] + Vector3.Distance(RootBeastMesh.BonePosition[p],
                        RootBeastMesh.BonePosition[parent]);
            }
            // The normals are read into an array once, rather than through the property on every
            // vein vertex.
            var bodyNormals = bodyMesh.normals;

            // the veins, lifted just off the skin, each vertex once
            var rootsAt = new Dictionary<int, int>();
            var vertsOf = new List<Vector3>();
            var bonesOf = new List<BoneWeight>();
            var distancesOf = new List<float>();
            var rootsIndices = new List<int>(veins.Count);
            var rootOf = new List<int>();
            var rootDistance = new List<float>();
            {
                // Each body vertex used by the veins becomes one vein vertex, even when several
                // triangles share it. `rootsIndices` rewrites every triangle corner to point at
                // the vein vertex.
                foreach (int v in veins)
                {
                    if (!rootsAt.TryGetValue(v, out int root))
                    {
                        root = vertsOf.Count;
                        rootsAt[v] = root;
                        // The lift along the normal keeps the veins drawn over the skin instead of
                        // fighting with it for the same depth.
                        vertsOf.Add(vertices[v] + bodyNormals[v] * 0.018f);
                        bonesOf.Add(weights[v]);
                        var own = weights[v];
                        // A trunk vertex's distance is a straight line to the dagger; a limb
                        // vertex adds its distance from its bone to that bone's along-body
                        // distance.
                        distancesOf.Add(Trunk(own.boneIndex0)
                            ? Vector3.Distance(vertices[v], RootBeastMesh.DaggerAt)
                            : fromHand[own.boneIndex0]
                                + Vector3.Distance(vertices[v], RootBeastMesh.BonePosition[own.boneIndex0]));

                        // which root it is grown from, and how far along that root. -1/0 if its
                        // vertex is not on a recorded root
                        Vector2 at = wounds.TryGetValue(v, out Vector2 w) ? w : new Vector2(-1f, 0f);
                        // The x component is the root index (-1 for none) and y is the distance
                        // along that root.
                        rootOf.Add((int)at.x);
                        rootDistance.Add(at.y);
                    }
                    rootsIndices.Add(root);
                }

                // For each root, finds the vein vertices with the smallest and largest along-root
                // distance and records their along-body distances as `start` and `end`.
                int roots = built.RootLength.Count;
                var start = new float[roots];
                var end = new float[roots];
                var lo = new float[roots];
                var hi = new float[roots];
                for (int r = 0; r < roots; r++) { lo[r] = float.MaxValue; hi[r] = float.MinValue; }
                for (int v = 0; v < vertsOf.Count; v++)
                {
                    int r = rootOf[v];
                    if (r < 0) continue;
                    // Example: along-root distances 0.2, 0.9 and 1.6 set `lo` to 0.2 and `hi` to
                    // 1.6, and take `start` and `end` from those two vertices.
                    if (rootDistance[v] < lo[r]) { lo[r] = rootDistance[v]; start[r] = distancesOf[v]; }
                    if (rootDistance[v] > hi[r]) { hi[r] = rootDistance[v]; end[r] = distancesOf[v]; }
                }
                // a root that runs toward the dagger is measured from its other end, so the beat
                // always runs OUT
                veinRoot = rootOf.ToArray();
                veinAlong = new float[vertsOf.Count];
                for (int v = 0; v < vertsOf.Count; v++)
                {
                    int r = veinRoot[v];
                    // Example: on a root 2.0 long whose far end is nearer the dagger, a vertex at
                    // 0.5 becomes 1.5, so the spark still starts nearest the dagger.
                    veinAlong[v] = r >= 0 && end[r] < start[r] ? built.RootLength[r] - rootDistance[v]
                        : rootDistance[v];
                }

                // each root beats at its own time and its own rate
                sparkSpeed = new float[roots];
                sparkDelay = new float[roots];
                sparkStop = new float[roots];
                // A fixed seed gives the same speeds, delays and stops each time the meshes are
                // built.
                var stagger = new System.Random(4711);
                for (int r = 0; r < roots; r++)
                {
                    sparkSpeed[r] = 1.2f + (float)stagger.NextDouble() * 0.6f;
                    // Example: a root whose nearer end is 1.2 from the dagger waits 1.2 / 2.4 =
                    // 0.5 s, plus up to 0.35 s of jitter.
                    sparkDelay[r] = Mathf.Min(start[r], end[r]) / BeatSpeed + (float)stagger.NextDouble() * 0.35f;
                    // Speeds fall between 1.2 and 1.8, and a spark stops between 50% and 75% of
                    // its root's length.
                    sparkStop[r] = built.RootLength[r] * (0.5f + (float)stagger.NextDouble() * 0.25f);
                }

                // Groups vein vertices by root; a root with no vertices gets an empty array, so
                // `Heartbeat` can loop over every root.
                var grown = new List<int>[roots];
                nearWound = new bool[roots];
                for (int v = 0; v < vertsOf.Count; v++)
                {
                    int r = rootOf[v];
                    if (r < 0) continue;
                    (grown[r] ?? (grown[r] = new List<int>())).Add(v);
                    // A root counts as near the wound once any of its vertices lies within 1.8 of
                    // the dagger along the body.
                    nearWound[r] |= distancesOf[v] < 1.8f;
                }
                rootVerts = new int[roots][];
                for (int r = 0; r < roots; r++) rootVerts[r] = grown[r] != null ? grown[r].ToArray() : new int[0];

                // A single submesh with the same bind poses as the body, so the veins bend exactly
                // with it.
                veinTemplate = new Mesh { name = "root_beast_veins", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                veinTemplate.SetVertices(vertsOf);
                veinTemplate.SetTriangles(rootsIndices, 0);
                veinTemplate.boneWeights = bonesOf.ToArray();
                veinTemplate.bindposes = bindposes;
                veinTemplate.RecalculateBounds();

                veinDistance = distancesOf.ToArray();

                // One material shared by the vein renderers of all beasts.
                veinMaterial = new Material(Combat.LineMaterial) { color = Color.white };
            }
        }

        /// <summary>
        /// Built once on first use and then returned from the cache.
        /// </summary>
        private static Material[] BodyMaterials()
        {
            if (bodyMaterials != null) return bodyMaterials;

            // take a creature's surface shader - three candidates rather than one, so that a
            // build missing the first never falls back to the plain standard shader
            Material marked = null;
            foreach (string name in new[] { "Troll", "Boar", "Neck" })
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                // The first of the three prefabs that has a skinned renderer, inactive ones
                // included, with a material supplies the shader.
                marked = prefab != null ? prefab.GetComponentInChildren<SkinnedMeshRenderer>(true)?.sharedMaterial : null;
                if (marked != null) break;
            }

            var paintings = new[]
            {
                KvasirBarkArt.Bark(), KvasirBarkArt.Moss(), KvasirBarkArt.Glow(),
                KvasirBarkArt.Petal(), KvasirBarkArt.Stone()
            };
            // Roughness per skin, in the same order as the paintings, passed to
            // `ThroneModel.Matte`.
            var roughness = new[] { 0.15f, 0.05f, 0f, 0.3f, 0.1f };

            bodyMaterials = new Material[paintings.Length];
            for (int i = 0; i < paintings.Length; i++)
            {
                // its own glow keeps its own material
                if (i == 2 || marked == null) { bodyMaterials[i] = paintings[i]; continue; }

                // A fresh material on the borrowed shader; the painted material keeps only its
                // texture and colour.
                var material = KvasirBarkArt.Clean(marked.shader);

                // the borrowed shader reads the texture's alpha, so the skins are made opaque first
                material.mainTexture = Opaque(paintings[i].mainTexture);

                if (material.HasProperty("_Color"))
                {
                    var from = paintings[i].HasProperty("_Color") ? paintings[i].color : Color.white;
                    // The painting's colour is kept, but with alpha forced to 1.
                    material.color = new Color(from.r, from.g, from.b, 1f);
                }

                ThroneModel.Matte(material, roughness[i]);
                bodyMaterials[i] = material;
            }

            // Logs which shader was used, or that the paintings were kept as they are.
            Plugin.Log("Creature of roots drawn with " + (marked != null ? marked.shader.name : "its old materials") + ".");
            return bodyMaterials;
        }

        /// <summary>
        /// A readable copy of a texture, at most 1024 square, with its alpha turned fully ON
        /// </summary>
        private static Texture Opaque(Texture source)
        {
            // A null texture gives null, and the material is then left without a texture.
            if (source == null) return null;

            // Each side is capped on its own. Example: 2048×512 becomes 1024×512, and the blit
            // below scales the image down to fit.
            int w = Mathf.Min(source.width, 1024);
            int h = Mathf.Min(source.height, 1024);

            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The previously active render target is saved and restored after the read, so other
            // rendering is not left pointing at the temporary one.
            RenderTexture before = RenderTexture.active;
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;

            // `ReadPixels` copies from the currently active render target, which is why `rt` is
            // made active just before.
            var copy = new Texture2D(w, h, TextureFormat.RGBA32, true);
            copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            RenderTexture.active = before;
            RenderTexture.ReleaseTemporary(rt);

            // Every pixel's alpha is set to 255, whatever the source alpha was.
            var pixels = copy.GetPixels32();
            for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
            copy.SetPixels32(pixels);

            copy.wrapMode = TextureWrapMode.Repeat;
            // Uploads the pixels and rebuilds the mip levels from them.
            copy.Apply(true);
            return copy;
        }

        /// <summary>
        /// Bones 0 to 2 form the trunk, where distances from the dagger are measured in a straight
        /// line.
        /// </summary>
        private static bool Trunk(int bone) => bone == 0 || bone == 1 || bone == 2;

        #endregion

        #region pose

        /// <summary>
        /// Starts 4.6 below the rest position, so the body begins underground and eases up toward
        /// the rig's root shift.
        /// </summary>
        private Vector3 shownShift = Vector3.down * 4.6f;

        /// <summary>
        /// Each foot's leg phase from the previous pose, used to detect the moment it is planted.
        /// </summary>
        private readonly float[] legPhase = new float[2];

        /// <summary>
        /// Pose solver: `LateUpdate` sets its inputs, calls `Solve`, and reads back `RootShift` and
        /// the local rotation of each bone.
        /// </summary>
        private readonly RootBeastRig rig = new RootBeastRig();

        /// <summary>
        /// Posed every frame while it is seen or ridden; out of sight only four times a second
        /// </summary>
        private bool ShouldPose()
        {
            // Without a body renderer, while visible, or while the local player rides it, the
            // beast poses every frame; otherwise at most once per 0.25 s.
            if (body == null || body.isVisible || KvasirBark.RidingOn(Player.m_localPlayer, this)) return true;
            if (Time.time < nextHiddenPose) return false;
            nextHiddenPose = Time.time + 0.25f;
            return true;
        }

        private void LateUpdate()
        {
            // on a headless server the model was never built - bones is still null
            if (bones == null || view == null || !view.IsValid()) return;

            var zdo = view.GetZDO();

            // Its own pace, measured rather than declared
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            var flat = transform.position - lastPosition;
            flat.y = 0f;
            lastPosition = transform.position;
            // Example: moving 0.06 m in a 0.02 s frame measures 3 m/s, and the smoothed speed
            // moves 12% of the way toward it.
            speed = Mathf.Lerp(speed, flat.magnitude / dt, Mathf.Clamp01(dt * 6f));

            // By the ground COVERED - never Time.time times a rate
            rig.Stride += flat.magnitude / StrideLength * Mathf.PI * 2f;

            // Speed and stride were already updated, so unposed frames still count the ground
            // covered. Example: walking 5.1 m advances the stride by one full cycle of 2π.
            if (!ShouldPose()) return;

            rig.Time = Time.time;
            rig.Walk = Mathf.Clamp01(speed / 2f);
            // Example: 0.8 s after spawn gives Rise 0.5. Sink counts from EndKey, which `End`
            // resets to the moment the ending began.
            rig.Rise = Mathf.Clamp01(Seconds(zdo.GetLong(SpawnKey)) / SinkTime);
            rig.Sink = zdo.GetBool(EndingKey) ? Mathf.Clamp01(Seconds(zdo.GetLong(EndKey)) / SinkTime) : 0f;

            // The arrival: it comes up out of the ground
            if (!riseShown)
            {
                riseShown = true;
                // Runs only on the first pose. A beast that was already more than halfway up when
                // it was first posed, for example one loaded in later, shows no arrival.
                if (rig.Rise < 0.5f)
                {
                    DustCloud.Spawn(transform.position, 3.5f);
                    RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, transform.position, 0.8f, 0.6f, 50f);
                }
            }

            // The swing and its start time come from the ZDO, set by the owning peer's `Think`, so
            // every peer poses the same swing from the same start.
            int attack = zdo.GetInt(AttackKey);
            long attackStart = zdo.GetLong(AttackStartKey);
            float age = Seconds(attackStart);
            // These lengths, 2.4 s and 1.9 s, and the impact times below, must stay equal to those
            // in `Think`, or the blow and its effects would land at different moments.
            float attackTime = attack == 1 ? 2.4f : 1.9f;
            // A new swing, or the same swing started again, re-arms the impact effects.
            if (attack != shownAttack || attackStart != shownAttackStart)
            {
                shownAttack = attack;
                shownAttackStart = attackStart;
                impactShown = false;
            }

            if (attack != 0 && age < attackTime)
            {
                rig.Attack = attack;
                rig.AttackT = age;

                // The impact and the sound belong to the moment of CONTACT, not to the animation
                // starting: the two swings land at different points of their own length
                float impactPoint = attack == 1 ? 1.5f : 1.1f;
                // Fires once per swing, on the first pose at or after the impact time.
                if (!impactShown && age >= impactPoint)
                {
                    impactShown = true;
                    Vector3 spot = ImpactPoint(attack);
                    DustCloud.Spawn(spot, attack == 1 ? 5f : 3.5f);
                    // Swing 1 is the heavier blow, with a larger dust cloud, lower pitches and a
                    // stronger shake.
                    bool two = attack == 1;
                    RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, spot, 1f, two ? 0.45f : 0.55f, 70f);
                    RuneSound.Play(NorseDemigods.Resources.SfxDeepBlast, spot, two ? 1f : 0.75f, two ? 0.6f : 0.7f, 80f);
                    RuneSound.Play(NorseDemigods.Resources.SfxDramaticImpact, spot, two ? 0.9f : 0.6f, 0.7f, 80f);
                    CameraShake.Add(spot, 25f, attack == 1 ? 0.5f : 0.3f);
                }
            }
            else
            {
                rig.Attack = 0;
            }

            // `Solve` must come after every input above is set, since the rotations read below
            // depend on them.
            rig.Solve();

            // where the body sits, smoothed so the rise and the sinking glide rather than snap
            shownShift = Vector3.Lerp(shownShift, rig.RootShift, 1f - Mathf.Exp(-18f * dt));
            // Only the root bone is moved; every bone, the root included, is then rotated from the
            // rig.
            bones[0].localPosition = RootBeastMesh.BonePosition[0] + shownShift;

            for (int bone = 0; bone < RootBeastMesh.BoneCount; bone++)
            {
                // The rig's quaternion is copied component by component into Unity's type.
                var turn = rig.Local[bone];
                bones[bone].localRotation = new Quaternion(turn.X, turn.Y, turn.Z, turn.W);
            }

            Footfalls();
            Heartbeat();
        }

        /// <summary>
        /// At each foot's planting: dust, a heavy footfall and a little shake, while it is seen
        /// </summary>
        private void Footfalls()
        {
            // Both feet are checked every pose. Each foot's phase is stored before any skip, so a
            // skipped crossing is not counted on a later frame.
            for (int foot = 0; foot < 2; foot++)
            {
                float now = rig.LegPhase(foot);
                // Planted means the phase crossed 0.5 from below by less than a quarter cycle.
                // Example: 0.45 to 0.52 counts; 0.1 to 0.7 does not, nor does a wrap back toward
                // 0.
                bool planted = legPhase[foot] < 0.5f && now >= 0.5f && now - legPhase[foot] < 0.25f;
                legPhase[foot] = now;
                if (!planted || rig.Walk < 0.3f || rig.Sink > 0f) continue;
                // No footfalls while barely walking, while sinking, or while the body is not
                // visible.
                if (body != null && !body.isVisible) continue;

                int footBone = foot == 0 ? 10 : 12;
                Vector3 footRest = RootBeastMesh.BonePosition[footBone];
                // A point near the sole in the foot bone's space, then flattened onto the height
                // of the beast's root.
                Vector3 soleAt = bones[footBone]
                    .TransformPoint(new Vector3(footRest.x * 0.05f, 0.1f - footRest.y, -0.05f));
                soleAt.y = transform.position.y;
                DustCloud.Spawn(soleAt, 2f);

                RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, soleAt, 0.45f, UnityEngine.Random.Range(0.42f, 0.5f), 45f);
                CameraShake.Add(soleAt, 14f, 0.12f);
            }
        }

        /// <summary>
        /// The dagger pulses, and sparks run out along the roots on some beats
        /// </summary>
        private void Heartbeat()
        {
            // Runs only on posed frames. The dagger's pulse updates every time; the vein colours
            // update only when close enough, seen, or still needing to be cleared.
            if (dagger == null) return;

            float now = Time.time;
            // `beat` is 1 at the start of each 3.4 s period and decays fast. Example: 0.5 s in, it
            // is exp(-2) ≈ 0.135.
            float beat = Mathf.Exp(-Mathf.Repeat(now, PulseTime) * 4f);
            dagger.transform.localScale = Vector3.one * DaggerScale * (1f + 0.07f * beat);
            if (daggerLight != null)
            {
                daggerLight.intensity = 1.5f + 3.5f * beat;
                daggerLight.range = 3f + 2f * beat;
            }

            if (veinMesh == null || now < nextVeins) return;

            // close by every frame, further off twenty times a second
            Camera camera = Camera.main;
            float distance = camera != null ? (camera.transform.position - transform.position).sqrMagnitude : 0f;
            // Within 30 m (a squared distance of 900) the veins update every frame; farther off,
            // every 0.05 s. They count as seen only within 60 m.
            nextVeins = distance < 900f ? 0f : now + 0.05f;
            bool seen = (body == null || body.isVisible) && distance < 3600f;
            // Once unseen and already dark, nothing is done. Unseen but still lit, strength drops
            // to 0, so one last pass clears them.
            if (!seen && !veinsLit) return;

            // Strength fades to 0 as the sinking completes.
            float strength = seen ? 1f - Mathf.Clamp01(rig.Sink) : 0f;
            bool anyLit = false;
            // Allocated on first use, with one flag per root.
            if (rootLit == null) rootLit = new bool[rootVerts.Length];

            for (int r = 0; r < rootVerts.Length; r++)
            {
                // Each root's clock is shifted by its own delay. The beat index, `local` divided
                // by PulseTime, decides whether that beat sends a spark.
                float local = now - sparkDelay[r];
                float phase = Mathf.Repeat(local, PulseTime);
                // Sparks come only on chosen beats. Roots near the wound glow on every beat.
                bool spark = strength > 0f && Chosen(r, Mathf.FloorToInt(local / PulseTime));
                bool glow = strength > 0f && nearWound[r];

                if (!spark && !glow)
                {
                    // A root that goes dark has its alpha zeroed once, then is skipped while it
                    // stays dark.
                    if (rootLit[r])
                    {
                        foreach (int v in rootVerts[r]) veinColors[v].a = 0;
                        rootLit[r] = false;
                    }
                    continue;
                }

                // The spark's head starts 0.18 behind the root's start and moves at the root's own
                // speed. Example: 1 s into the period at speed 1.5, it is at 1.32.
                float head = phase * sparkSpeed[r] - 0.18f;
                float stop = sparkStop[r];
                // Brightness decays slowly over the period and is smoothly cut to zero as the head
                // passes the root's stop distance.
                float brightness = Mathf.Exp(-phase * 0.25f) * (1f - Mathf.SmoothStep(0f, 1f, (head - stop) / 0.4f + 1f));
                // The trail's strength holds at 0.28 and fades out over the last quarter of the
                // period.
                float trail = 0.28f * (1f - Mathf.SmoothStep(0f, 1f, (phase / PulseTime - 0.75f) * 4f));
                // A faster root leaves a longer trail, since the decay per unit of distance is
                // smaller.
                float decay = 1f / (sparkSpeed[r] * SparkFade);
                bool lit = false;

                foreach (int v in rootVerts[r])
                {
                    float light = 0f;
                    if (spark)
                    {
                        float at = veinAlong[v];
                        float off = (at - head) / SparkSize;
                        // A Gaussian bump about SparkSize wide, centred on the head; behind the
                        // head, and only before the stop distance, the trail is added.
                        light = Mathf.Exp(-off * off) * brightness;
                        if (at < head && at < stop) light += trail * Mathf.Exp(-(head - at) * decay);
                    }
                    // The wound glow follows the heartbeat and falls off with distance from the
                    // dagger.
                    if (glow) light += 0.5f * beat * Mathf.Exp(-veinDistance[v] * 3f);

                    // The alpha is capped at 190 of 255.
                    byte alpha = (byte)(Mathf.Clamp01(light * strength) * 190f);
                    veinColors[v].a = alpha;
                    lit |= alpha > 0;
                }

                rootLit[r] = lit;
                anyLit |= lit;
            }

            // The colours are uploaded only when a root is lit now or was lit last time, so a dark
            // beast uploads nothing.
            if (anyLit || veinsLit) veinMesh.colors32 = veinColors;
            veinsLit = anyLit;
        }

        /// <summary>
        /// Whether this beat sends a spark along this root: a hash, so every peer agrees
        /// </summary>
        private static bool Chosen(int root, int beat)
        {
            // Mixes the root index and beat index into an integer, keeps its low 24 bits and
            // divides by 2^24 to get a fraction in [0, 1). That fraction is below SparkShare for
            // roughly 22% of (root, beat) pairs, with no state and no randomness.
            int hash = root * 73856093 ^ beat * 19349663;
            int mixed = (hash ^ (int)((uint)hash >> 13)) * 1540483477;
            return (uint)((mixed ^ (int)((uint)mixed >> 15)) & 16777215) / 16777216f < SparkShare;
        }

        /// <summary>
        /// Renderers and the per-instance vein colours, created in `BuildModel`. `nextHiddenPose`
        /// throttles `ShouldPose`, and `rootLit` records which roots were lit in the last vein
        /// pass.
        /// </summary>
        private SkinnedMeshRenderer body;
        private SkinnedMeshRenderer veinRenderer;
        private Mesh veinMesh;
        private Color32[] veinColors;
        private bool veinsLit;
        private float nextHiddenPose;
        private bool[] rootLit;

        /// <summary>
        /// Every bone is posed in code, so the animator stays an empty controller
        /// </summary>
        private void BuildModel()
        {
            // Builds the static meshes on the first call, then creates this beast's bone
            // hierarchy, the body and vein renderers, the dagger and its light, and a head lamp.
            if (bodyMesh == null) BuildMeshes();

            GameObject holder = new GameObject("root_beast_model");
            Transform visual = transform.Find("Visual");
            holder.transform.SetParent(visual != null ? visual : transform, false);
            holder.transform.localScale = Vector3.one * Scale;

            // Each bone sits at its rest position relative to its parent, which must already
            // exist, so a parent's index must be lower than its child's. A bone with parent -1
            // hangs from the holder.
            bones = new Transform[RootBeastMesh.BoneCount];
            for (int i = 0; i < RootBeastMesh.BoneCount; i++)
            {
                int parent = RootBeastMesh.BoneParent[i];
                Transform bone = new GameObject("bone_" + i).transform;
                bone.SetParent(parent < 0 ? holder.transform : bones[parent], false);
                bone.localPosition = RootBeastMesh.BonePosition[i] - (parent < 0 ? Vector3.zero : RootBeastMesh.BonePosition[parent]);
                bones[i] = bone;
            }

            // one bounds for the whole skeleton, padded for every pose the rig can hold
            var bounds = new Bounds(new Vector3(0f, 0.5f, 0.3f), new Vector3(6f, 11f, 6f));

            // one submesh per skin over the same skeleton
            body = Skin(holder, "body", bodyMesh, bounds);
            body.sharedMaterials = BodyMaterials();

            // the veins: their own mesh copy so the heartbeat can change its colours
            veinMesh = Object.Instantiate(veinTemplate);
            // One colour per vein vertex.
            veinColors = new Color32[veinDistance.Length];

            // The rune-light colour at zero alpha: the veins are invisible until `Heartbeat`
            // raises the alpha of lit vertices.
            Color32 litAt = (Color32)KvasirBarkArt.RuneLight;
            litAt.a = 0;
            for (int i = 0; i < veinColors.Length; i++) veinColors[i] = litAt;
            veinMesh.colors32 = veinColors;

            veinRenderer = Skin(holder, "veins", veinMesh, bounds);
            veinRenderer.sharedMaterial = veinMaterial;
            // no shadow of its own
            veinRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            veinRenderer.receiveShadows = false;

            // the dagger where a heart would go
            dagger = KvasirBarkArt.BuildDagger(bones[1]);
            // Placed at the dagger's rest point relative to bone 1, so it moves with that bone.
            dagger.transform.localPosition = RootBeastMesh.DaggerAt - RootBeastMesh.BonePosition[1];
            dagger.transform.localRotation = Quaternion.LookRotation(Vector3.up, new Vector3(0f, -0.25f, -1f));
            dagger.transform.localScale = Vector3.one * DaggerScale;
            // The dagger's light, if it has one, is centred on the dagger so the pulse grows
            // around it.
            daggerLight = dagger.GetComponentInChildren<Light>();
            if (daggerLight != null)
            {
                 daggerLight.transform.localPosition = Vector3.zero;
            }

            // a faint light at its head
            var lamp = new GameObject("root_beast_eyes").AddComponent<Light>();
            // Hangs from bone 2 and moves with it.
            lamp.transform.SetParent(bones[2], false);
            lamp.transform.localPosition = new Vector3(0f, -0.1f, 0.8f);
            lamp.type = LightType.Point;
            lamp.color = KvasirBarkArt.RuneLight;
            lamp.range = 3f;
            lamp.intensity = 1.2f;
            lamp.shadows = LightShadows.None;
        }

        /// <summary>
        /// Both renderers share the same bone array and root, so the body and the veins deform
        /// together.
        /// </summary>
        private SkinnedMeshRenderer Skin(GameObject root, string name, Mesh mesh, Bounds bounds)
        {
            var child = new GameObject(name);
            child.transform.SetParent(root.transform, false);

            var renderer = child.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = bones;
            renderer.rootBone = root.transform;
            // One bone per vertex matches the single full weights set in `BuildMeshes`.
            renderer.quality = UnityEngine.SkinQuality.Bone1;
            // Culling relies on the fixed local bounds; `isVisible`, which the pose and effect
            // throttles read, follows from those bounds.
            renderer.updateWhenOffscreen = false;
            renderer.localBounds = bounds;
            return renderer;
        }

        /// <summary>
        /// Keeps the static registry free of destroyed beasts.
        /// </summary>
        private void OnDestroy() => all.Remove(this);

        #endregion

        #region thinking

        /// <summary>
        /// Only the peer owning the ZDO thinks, and only while the Character is alive.
        /// </summary>
        private void Update()
        {
            if (view == null)
            {
                 return;
            }
            if (!view.IsValid() || !view.IsOwner() || character == null || character.IsDead())
            {
                 return;
            }

            var zdo = view.GetZDO();

            // On the first owner frame, the spawn health (250 if the key is missing) becomes both
            // maximum and current health.
            if (!zdo.GetBool(ReadyKey))
            {
                zdo.Set(ReadyKey, true);
                float health = zdo.GetFloat(HealthKey, 250f);
                character.SetMaxHealth(health);
                character.SetHealth(health);
            }

            // A ZDO without EndKey falls back to long.MaxValue and never times out.
            if (!ending && ZNet.instance.GetTime().Ticks >= zdo.GetLong(EndKey, long.MaxValue)) End();

            // The beast stands still for SinkTime after spawning and throughout its ending.
            if (ending || Seconds(zdo.GetLong(SpawnKey)) < SinkTime)
            {
                character.SetMoveDir(Vector3.zero);
                return;
            }

            Think(zdo);
        }

        private void Think(ZDO zdo)
        {
            // a swing runs its full length and is never interrupted by sight or range
            int action = zdo.GetInt(AttackKey);
            // Seconds since the current swing started; only meaningful while a swing is set.
            float swing = Seconds(zdo.GetLong(AttackStartKey));
            if (action != 0)
            {
                // Must match the lengths and impact times in `LateUpdate`, so the damage lands
                // when the pose and effects show contact.
                float hold = action == 1 ? 2.4f : 1.9f;
                float impactAt = action == 1 ? 1.5f : 1.1f;

                character.SetMoveDir(Vector3.zero);
                // face the target until just before the blow lands
                if (target != null && swing < impactAt - 0.3f) Face(target.transform.position);
                // Damage is dealt once per swing, on the first frame at or after the impact time;
                // DamageKey falls back to 50.
                if (!hitDone && swing >= impactAt)
                {
                    hitDone = true;
                    Strike(action, zdo.GetFloat(DamageKey, 50f));
                }
                // After the swing's full length, the swing is cleared and the same frame goes on
                // to look for a target.
                if (swing < hold) return;
                zdo.Set(AttackKey, 0);
            }

            // The target is searched for at most every 0.5 s.
            if (Time.time >= nextLook)
            {
                nextLook = Time.time + 0.5f;
                target = FindTarget();
            }

            // A dead or deactivated target is dropped at once, without waiting for the next
            // search.
            if (target != null && (target.IsDead() || !target.gameObject.activeInHierarchy))
                target = null;

            if (target != null)
            {
                Vector3 toward = target.transform.position - transform.position;
                toward.y = 0f;
                // The gap is between the capsules' edges. Example: 6 m apart, with radii of 0.5
                // and 1.65, gives 3.85, more than Reach 2.7, so the beast walks.
                float gap = toward.magnitude - target.GetRadius() - character.GetRadius();

                if (gap > Reach)
                {
                    Walk(toward);
                    return;
                }

                character.SetMoveDir(Vector3.zero);
                Face(target.transform.position);

                if (Time.time >= nextAttack)
                {
                    // Swing 1 is chosen 60% of the time, swing 2 otherwise.
                    int chosen = UnityEngine.Random.value < 0.6f ? 1 : 2;
                    zdo.Set(AttackKey, chosen);
                    zdo.Set(AttackStartKey, ZNet.instance.GetTime().Ticks);
                    hitDone = false;
                    // The next attack waits for the swing's length plus 1 s. Example: swing 1
                    // allows the next attack 3.4 s later.
                    nextAttack = Time.time + (chosen == 1 ? 2.4f : 1.9f) + 1f;
                }
                return;
            }

            // With no target, the beast follows its owner beyond 8 m, unless the owner is riding
            // it.
            var owner = Player.GetPlayer(zdo.GetLong(OwnerKey));
            if (owner != null && !KvasirBark.RidingOn(owner, this))
            {
                Vector3 toward = owner.transform.position - transform.position;
                toward.y = 0f;
                if (toward.magnitude > StayNear)
                {
                    Walk(toward);
                    return;
                }
            }

            // Otherwise it stands still.
            character.SetMoveDir(Vector3.zero);
        }

        /// <summary>
        /// Always walks, never runs, and turns to face the way it moves.
        /// </summary>
        private void Walk(Vector3 to)
        {
            Vector3 direction = to.normalized;
            character.SetRun(false);
            character.SetMoveDir(direction);
            character.SetLookDir(direction, 0f);
        }

        private void Face(Vector3 point)
        {
            Vector3 direction = point - transform.position;
            direction.y = 0f;
            // Points within 0.1 m horizontally are ignored, as too close to give a stable
            // direction.
            if (direction.sqrMagnitude < 0.01f) return;
            character.SetLookDir(direction.normalized, 0f);
        }

        /// <summary>
        /// Returns the closest living enemy strictly within 30 m, by 3D distance, using the patched
        /// `IsEnemy`; returns null if there is none.
        /// </summary>
        private Character FindTarget()
        {
            Character best = null;
            float nearest = SightRange;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate == character || candidate.IsDead() || !BaseAI.IsEnemy(character, candidate))
                {
                    continue;
                }
                float distance = Vector3.Distance(candidate.transform.position, transform.position);
                if (distance < nearest)
                {
                    nearest = distance;
                    best = candidate;
                }
            }
            return best;
        }

        // where a swing connects
        private Vector3 ImpactPoint(int swing)
        {
            // With Scale 1.5, swing 1 lands 4.05 m straight ahead; swing 2 lands 4.05 m ahead and
            // 2.25 m to the right.
            return swing == 1
                ? transform.position + transform.forward * (2.7f * Scale)
                : transform.position + (transform.forward * 2.7f + transform.right * Scale) * Scale;
        }

        // blunt damage to every enemy around the point of impact
        private void Strike(int swing, float damage)
        {
            // Damages every enemy found within the swing's radius of its impact point; the beast
            // itself and non-enemies are skipped.
            Vector3 point = ImpactPoint(swing);
            // Radius 4.16 m for swing 1 and 4.68 m for swing 2.
            float radius = (swing == 1 ? 3.2f : 3.6f) * 1.3f;
            // Example: base damage 50 gives 45 blunt for swing 1 and 33.75 for swing 2.
            float blunt = (swing == 1 ? damage : damage * 0.75f) * 0.9f;

            // The loop walks a copy of the found characters rather than the collection returned.
            foreach (Character other in new List<Character>(Combat.FindCharacters(point, radius)))
            {
                if (other == character || !BaseAI.IsEnemy(character, other)) continue;
                var toHim = other.transform.position - transform.position;
                toHim.y = 0f;

                var hit = new HitData();
                hit.m_damage.m_blunt = blunt;
                hit.m_point = other.GetCenterPoint();
                // A target standing almost on the beast's centre is pushed along the beast's
                // forward direction.
                hit.m_dir = toHim.sqrMagnitude > 0.01f ? toHim.normalized : transform.forward;
                hit.m_pushForce = swing == 1 ? 30f : 60f;
                hit.m_staggerMultiplier = 3f;
                // Credits the hit to the beast's Character.
                hit.SetAttacker(character);
                other.Damage(hit);
            }
        }

        #endregion

        #region the ending

        /// <summary>
        /// Runs at most once per instance. It publishes the ending through the ZDO, resets EndKey
        /// to now so the sinking pose starts from this moment, and cancels any swing.
        /// </summary>
        private void End()
        {
            if (ending) return;
            ending = true;

            ZDO zdo = view.GetZDO();
            zdo.Set(EndingKey, true);
            zdo.Set(EndKey, ZNet.instance.GetTime().Ticks);
            zdo.Set(AttackKey, 0);
            character.SetMoveDir(Vector3.zero);
            // The remaining steps are timed by the coroutine, so they run only while this object
            // stays alive.
            StartCoroutine(Sink());
        }

        /// <summary>
        /// It sinks, leaves its vines among its enemies, gives its victim back to die at its
        /// owner's hand, and then dies itself
        /// </summary>
        private IEnumerator Sink()
        {
            // The dust and sound play at once; the vines follow after the full SinkTime, matching
            // the sinking pose.
            Vector3 spot = transform.position;
            DustCloud.Spawn(spot, 4f);
            RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, spot, 0.9f, 0.5f, 60f);
            yield return new WaitForSeconds(SinkTime);

            // Each step is guarded on its own, so a failure in the vines or the rebirth is logged
            // and the beast still dies.
            try
            {
                Vines();
            }
            catch (System.Exception e)
            {
                Plugin.Log("Root creature: the roots of its last blow failed: " + e.Message);
            }
            yield return new WaitForSeconds(0.3f);

            Character victim = null;
            try
            {
                victim = Rebirth(spot);
            }
            catch (System.Exception e)
            {
                Plugin.Log("Root creature: its victim could not come back: " + e.Message);
            }
            yield return null;

            // The reborn victim is killed with the owner as attacker, so the kill is credited to
            // them when the owner is loaded.
            if (victim != null) Kill(victim, Player.GetPlayer(view.GetZDO().GetLong(OwnerKey)));

            // The flag must be set before the lethal hit, or the `ApplyDamage` prefix would refuse
            // it because the beast is ending.
            killing = true;
            Kill(character, null);
        }

        /// <summary>
        /// Spawns one vine at each of up to 12 living enemies within 30 m, facing a random way;
        /// nothing spawns if the vine prefab is not registered.
        /// </summary>
        private void Vines()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(VinePrefab);
            if (prefab == null) return;

            var enemies = new List<Character>();
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other != null && !other.IsDead() && other != character && BaseAI.IsEnemy(character, other)
                    && Vector3.Distance(other.transform.position, transform.position) <= VineRange)
                {
                    enemies.Add(other);
                    // Enemies are taken in the order `GetAllCharacters` lists them, until the cap
                    // is reached.
                    if (enemies.Count >= MaxVines) break;
                }
            }

            foreach (Character enemy in enemies)
            {
                Character vine = Instantiate(prefab, enemy.transform.position,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)).GetComponent<Character>();
                // Each vine is marked tamed through reflection.
                if (vine != null) setTamed?.Invoke(vine, new object[] { true });
            }
        }

        /// <summary>
        /// Returns null for an empty name or an unknown prefab. Otherwise it spawns the victim 0.3
        /// m above the spot where the beast began to sink.
        /// </summary>
        private Character Rebirth(Vector3 at)
        {
            string victim = view.GetZDO().GetString(VictimKey, "");
            GameObject prefab = string.IsNullOrEmpty(victim) ? null : ZNetScene.instance.GetPrefab(victim);
            if (prefab == null) return null;

            Character reborn = Instantiate(prefab, at + Vector3.up * 0.3f, transform.rotation).GetComponent<Character>();
            // The level is at least 1, even if a stored level is 0 or negative.
            if (reborn != null) reborn.SetLevel(Mathf.Max(1, view.GetZDO().GetInt(VictimLevelKey, 1)));
            return reborn;
        }

        /// <summary>
        /// A single unblockable, undodgeable hit of ten million generic damage; when no attacker is
        /// given, no attacker is set on the hit.
        /// </summary>
        private static void Kill(Character target, Player attacker)
        {
            var hit = new HitData();
            hit.m_damage.m_damage = 1e7f;
            hit.m_point = target.GetCenterPoint();
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            if (attacker != null) hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        #endregion
    }
}
